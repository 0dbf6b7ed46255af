// Stand-in for Traeger's OPC UA SDK (Opc.UaFx), which no registry serves here.
// It holds only the members that the project's code calls. Values travel as JSON lines over TCP
// to the PLC stand-in (stubs/PlcStandIn), not as OPC UA binary.
using System.Text.Json;

namespace Opc.UaFx;

public enum OpcDataType
{
    Boolean = 1,
    Int16 = 4,
    Int32 = 6,
    Float = 10,
    Double = 11,
    String = 12,
}

public sealed class OpcNodeId
{
    public OpcNodeId(string value, int namespaceIndex)
    {
        ValueAsString = value;
        NamespaceIndex = namespaceIndex;
    }

    public string ValueAsString { get; }
    public int NamespaceIndex { get; }

    public override string ToString() => $"ns={NamespaceIndex};s={ValueAsString}";
    public override bool Equals(object? obj) => obj is OpcNodeId other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}

public sealed class OpcStatus
{
    public static readonly OpcStatus Good = new(null);

    public OpcStatus(string? error) => Description = error ?? "Good";

    public bool IsGood => Description == "Good";
    public string Description { get; }
}

public sealed class OpcValue
{
    public OpcValue(object? value, OpcStatus status, DateTime? sourceTimestamp)
    {
        Value = value;
        Status = status;
        SourceTimestamp = sourceTimestamp;
    }

    public object? Value { get; }
    public OpcStatus Status { get; }
    public DateTime? SourceTimestamp { get; }

    /// <summary>The .NET value of a JSON value as a tag of this type holds it; null when it does not fit.</summary>
    public static object? FromJson(JsonElement json, OpcDataType type)
    {
        try
        {
            return (type, json.ValueKind) switch
            {
                (OpcDataType.Boolean, JsonValueKind.True or JsonValueKind.False) => json.GetBoolean(),
                (OpcDataType.Int16, JsonValueKind.Number) => json.GetInt16(),
                (OpcDataType.Int32, JsonValueKind.Number) => json.GetInt32(),
                (OpcDataType.Float, JsonValueKind.Number) => json.GetSingle(),
                (OpcDataType.Double, JsonValueKind.Number) => json.GetDouble(),
                (OpcDataType.String, JsonValueKind.String) => json.GetString(),
                (OpcDataType.String, JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) => json.GetRawText(),
                _ => null,
            };
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

public sealed class OpcNodeInfo
{
    private readonly List<OpcNodeInfo> _children;

    public OpcNodeInfo(OpcNodeId nodeId, OpcDataType? dataType, List<OpcNodeInfo> children)
    {
        NodeId = nodeId;
        DataType = dataType;
        _children = children;
    }

    public OpcNodeId NodeId { get; }

    /// <summary>The type of a variable; null for a structure, whose members are its children.</summary>
    public OpcDataType? DataType { get; }

    public IEnumerable<OpcNodeInfo> Children() => _children;
}
