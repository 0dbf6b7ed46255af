/*
 * Wraps one OPC UA client per machine. Init builds the client from the machine's configured server
 * address, and Connect opens it. Subscriptions, reads and writes then all go through that client,
 * and changes of subscribed tags come back as ObcValueChange events on ValueChanges. Init must run
 * first, because Client is null until then.
 */
using MES.Models;
using Opc.UaFx;
using Opc.UaFx.Client;
using OpcUA.Common;

namespace MES.Managers;

public class OpcUaManager
{
    private MachineContext? _machineContext;

    public OpcClient Client { get; private set; } = null!;
    /// <summary>
    /// The null-conditional makes this false, rather than throwing, when Init has not run.
    /// </summary>
    public bool Connected => Client?.State == OpcClientState.Connected;

    public event Action<ObcValueChange>? ValueChanges;

    public void Init(MachineContext machineContext)
    {
        _machineContext = machineContext;
        Client = new OpcClient(machineContext.Config.OpcUaConnection.ServerAddress);
    }

    public void Connect()
    {
        Client.Connect();
        Log.Trace($"Connected to {_machineContext?.Config.OpcUaConnection.ServerAddress}", _machineContext);
    }

    /// <summary>Subscribes the tags; each change is handed on through ValueChanges.</summary>
    public void AddReadTags(List<OpcNodeId> nodeIds)
    {
        // Distinct drops repeated ids by OpcNodeId equality, so a tag listed twice is subscribed
        // once.
        foreach (OpcNodeId nodeId in nodeIds.Distinct())
        {
            // ValueChanges is read at each change, so handlers attached after subscribing still
            // receive later changes. Quality is the status's IsGood, and the current UTC time
            // stands in when no source timestamp arrives.
            Client.SubscribeDataChange(nodeId, (changedNodeId, value) => ValueChanges?.Invoke(new ObcValueChange
            {
                Tag = changedNodeId,
                Value = value.Value!,
                Quality = value.Status.IsGood,
                TimeStamp = value.SourceTimestamp ?? DateTime.UtcNow,
            }));
        }
    }

    public void WriteTag(OpcNodeId nodeId, object value)
    {
        OpcStatus status = Client.WriteNode(nodeId, value);
        // A failed write is only logged; the caller gets no result back.
        if (!status.IsGood) Log.Error($"Unable to write {nodeId}: {status.Description}", _machineContext);
    }

    public bool TryReadNodeValue<T>(OpcNodeId nodeId, out T value, out string error)
    {
        value = default!;
        error = "";
        OpcValue opcValue = Client.ReadNode(nodeId);
        if (!opcValue.Status.IsGood)
        {
            error = $"Unable to read {nodeId}: {opcValue.Status.Description}";
            return false;
        }
        // The pattern needs the exact boxed type, so asking for short when the tag holds int 5
        // returns false with the type error.
        if (opcValue.Value is not T typedValue)
        {
            error = $"Value of {nodeId} is not a {typeof(T).Name}: {opcValue.Value}";
            return false;
        }
        value = typedValue;
        return true;
    }

    public bool TryWriteComplexNode(ComplexNodeWithValues complexNode, out List<string> errors)
    {
        errors = new List<string>();
        // Items without a value are skipped. A failed write does not stop the rest, and the result
        // is true only when no write failed, so a set with nothing to write gives true.
        foreach (ComplexNodeValueItem item in complexNode.Items.Where(x => x.Value != null))
        {
            OpcStatus status = Client.WriteNode(item.NodeId, item.Value!);
            if (!status.IsGood) errors.Add($"{item.NodeIdValue}: {status.Description}");
        }
        return errors.Count == 0;
    }
}
