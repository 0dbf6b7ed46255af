/*
 * Pairs each leaf of a ComplexNode with a value. A set starts from type defaults, from a live read
 * of every tag, or from JSON. It is then compared with another set, cut down to some tags, or
 * written to the PLC by OpcUaManager.TryWriteComplexNode. Subclasses made through the factory
 * arguments reach single values by node id.
 */
using System.Text.Json;
using Opc.UaFx;
using Opc.UaFx.Client;

namespace OpcUA.Common;

/// <summary>A structure's tags with their values; subclasses name the tags that a job reads or sets.</summary>
public class ComplexNodeWithValues
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public List<ComplexNodeValueItem> Items { get; set; } = new();

    public static T CreateFrom<T>(ComplexNode complexNode, Func<T> factory) where T : ComplexNodeWithValues
    {
        T result = factory();
        // This replaces any Items the factory set. The defaults by type are false, (short)0, 0, 0f
        // and 0d, and "" for String and for any other type.
        result.Items = complexNode.Items.Select(x => new ComplexNodeValueItem(x, DefaultValue(x.Type))).ToList();
        return result;
    }

    public static T ReadFromOpc<T>(OpcClient client, ComplexNode complexNode, Func<T> factory, out List<string> errors) where T : ComplexNodeWithValues
    {
        errors = new List<string>();
        T result = factory();
        foreach (ComplexNodeItem item in complexNode.Items)
        {
            OpcValue value = client.ReadNode(item.NodeId);
            // A bad read only adds an error line and skips the tag, so the result can hold fewer
            // items than the structure.
            if (!value.Status.IsGood)
            {
                errors.Add($"{item.NodeIdValue}: {value.Status.Description}");
                continue;
            }
            result.Items.Add(new ComplexNodeValueItem(item, value.Value));
        }
        return result;
    }

    /// <summary>Values typed by their Type; with a structure, only its tags are kept.</summary>
    public static ComplexNodeWithValues CreateFromJson(string json, ComplexNode? complexNode)
    {
        ComplexNodeWithValues result = JsonSerializer.Deserialize<ComplexNodeWithValues>(json)!;
        if (complexNode != null)
        {
            // The structure only filters the items; each item keeps the Type that came with the
            // JSON.
            result.Items = result.Items.Where(x => complexNode.Items.Any(y => y.NodeId.Equals(x.NodeId))).ToList();
        }
        foreach (ComplexNodeValueItem item in result.Items)
        {
            // Deserializing leaves each value as a JsonElement. Converting it by its Type turns,
            // for example, an Int16 value 7 into a boxed short 7 that DataEquals can compare.
            if (item.Value is JsonElement value) item.Value = OpcValue.FromJson(value, item.Type);
        }
        return result;
    }

    /// <summary>
    /// GetType() makes a subclass serialize with its own properties and not only those of this base
    /// class.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, GetType(), JsonOptions);

    public bool DataEquals(ComplexNodeWithValues other, out List<OpcNodeId> differentNodeIds, out List<string> errors, int validationCount)
    {
        differentNodeIds = new List<OpcNodeId>();
        errors = new List<string>();
        // Only the other set's items are checked, so extra items here go unreported, and a missing
        // item counts as null. Equals is type sensitive, so short 1 and int 1 differ. For example,
        // expected short 5 against 4 here, with validationCount 2, gives "Validation 2: <id> is
        // '4', expected '5'".
        foreach (ComplexNodeValueItem expected in other.Items)
        {
            object? value = Find(expected.NodeId)?.Value;
            if (!Equals(value, expected.Value))
            {
                differentNodeIds.Add(expected.NodeId);
                errors.Add($"Validation {validationCount}: {expected.NodeIdValue} is '{value}', expected '{expected.Value}'");
            }
        }
        return differentNodeIds.Count == 0;
    }

    /// <summary>
    /// The new list holds the same item objects, so SetValue on the clone also changes this set.
    /// </summary>
    public T CloneForOpcNodeIds<T>(List<OpcNodeId> nodeIds) where T : ComplexNodeWithValues, new()
        => new() { Items = Items.Where(x => nodeIds.Contains(x.NodeId)).ToList() };

    /// <summary>
    /// A missing tag or a value of another type gives false. The string and Int16 getters likewise
    /// give "" and 0, and an int 3 read as Int16 gives 0.
    /// </summary>
    protected bool GetValueBool(OpcNodeId nodeId) => Find(nodeId)?.Value is true;

    protected string GetValueString(OpcNodeId nodeId) => Find(nodeId)?.Value as string ?? "";

    protected short GetValueInt16(OpcNodeId nodeId) => Find(nodeId)?.Value is short value ? value : (short)0;

    /// <summary>
    /// Does nothing when the id is not among Items.
    /// </summary>
    protected void SetValue(OpcNodeId nodeId, object value) => Find(nodeId)?.Value = value;

    private ComplexNodeValueItem? Find(OpcNodeId nodeId) => Items.FirstOrDefault(x => x.NodeId.Equals(nodeId));

    private static object DefaultValue(OpcDataType type) => type switch
    {
        OpcDataType.Boolean => false,
        OpcDataType.Int16 => (short)0,
        OpcDataType.Int32 => 0,
        OpcDataType.Float => 0f,
        OpcDataType.Double => 0d,
        _ => "",
    };
}

public class ComplexNodeValueItem : ComplexNodeItem
{
    /// <summary>
    /// JsonSerializer builds the items of CreateFromJson through this constructor.
    /// </summary>
    public ComplexNodeValueItem()
    {
    }

    public ComplexNodeValueItem(ComplexNodeItem item, object? value)
    {
        NodeIdValue = item.NodeIdValue;
        NodeIdNamespaceIndex = item.NodeIdNamespaceIndex;
        Type = item.Type;
        Value = value;
    }

    public object? Value { get; set; }
}
