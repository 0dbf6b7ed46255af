/*
 * Collects the leaf tags under a PLC node as a flat list of id, namespace index and data type, and
 * caches that list in a JSON file. The first call browses the server and writes the file; later
 * calls only read the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Opc.UaFx;
using Opc.UaFx.Client;

namespace OpcUA.Common;

/// <summary>The structure under a PLC node: its leaf tags with their OPC UA types.</summary>
public class ComplexNode
{
    public List<ComplexNodeItem> Items { get; set; } = new();

    public static ComplexNode CreateFromFileOrOpc(OpcClient client, OpcNodeId nodeId, string cacheFilePath)
    {
        // An existing file is used without contacting the server and nodeId is ignored, so
        // deleting the file forces a new browse.
        if (File.Exists(cacheFilePath))
        {
            return JsonSerializer.Deserialize<ComplexNode>(File.ReadAllText(cacheFilePath))!;
        }

        ComplexNode complexNode = new();
        complexNode.AddLeaves(client, client.BrowseNode(nodeId));
        // GetFullPath makes a bare file name still yield a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cacheFilePath))!);
        File.WriteAllText(cacheFilePath, JsonSerializer.Serialize(complexNode, ComplexNodeWithValues.JsonOptions));
        return complexNode;
    }

    private void AddLeaves(OpcClient client, OpcNodeInfo node)
    {
        foreach (OpcNodeInfo child in node.Children())
        {
            // A child with a data type is a leaf. A child without one is a structure, which is
            // browsed in turn, so its nested members land in the same list, depth first.
            if (child.DataType is OpcDataType type)
            {
                Items.Add(new ComplexNodeItem { NodeIdValue = child.NodeId.ValueAsString, NodeIdNamespaceIndex = child.NodeId.NamespaceIndex, Type = type });
            }
            else
            {
                AddLeaves(client, client.BrowseNode(child.NodeId));
            }
        }
    }

    /// <summary>
    /// Keeps the structure's order, and ids that are not in the structure are ignored.
    /// </summary>
    public ComplexNode CloneForOpcNodeIds(List<OpcNodeId> nodeIds)
        => new() { Items = Items.Where(x => nodeIds.Contains(x.NodeId)).ToList() };
}

public class ComplexNodeItem
{
    public string NodeIdValue { get; set; } = "";
    public int NodeIdNamespaceIndex { get; set; }
    public OpcDataType Type { get; set; }

    [JsonIgnore]
    public OpcNodeId NodeId => OpcNodeCache.GetOrCreate(NodeIdValue, NodeIdNamespaceIndex);
}
