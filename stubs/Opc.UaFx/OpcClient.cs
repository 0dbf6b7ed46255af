// Stand-in for Traeger's OpcClient (Opc.UaFx.Client): connects to the PLC stand-in over loopback TCP,
// one JSON object a line; the server's change notifications are handed to the subscribers on a thread of their own.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Opc.UaFx.Client;

public enum OpcClientState
{
    Disconnected,
    Connected,
}

public sealed class OpcClient : IDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly Uri _serverAddress;
    private readonly object _requestLock = new();
    private readonly BlockingCollection<JsonObject> _responses = new();
    private readonly BlockingCollection<JsonObject> _changes = new();
    private readonly ConcurrentDictionary<OpcNodeId, Action<OpcNodeId, OpcValue>> _subscriptions = new();
    private TcpClient? _tcpClient;
    private StreamWriter? _writer;
    private bool _disposed;

    public OpcClient(string serverAddress)
    {
        _serverAddress = new Uri(serverAddress);
        new Thread(DispatchChanges) { IsBackground = true }.Start();
    }

    public OpcClientState State { get; private set; } = OpcClientState.Disconnected;

    public void Connect()
    {
        ObjectDisposedException.ThrowIf(_disposed, nameof(OpcClient));
        TcpClient tcpClient = new();
        tcpClient.Connect(_serverAddress.Host, _serverAddress.Port);
        _tcpClient = tcpClient;
        _writer = new StreamWriter(tcpClient.GetStream()) { AutoFlush = true };
        StreamReader reader = new(tcpClient.GetStream());
        State = OpcClientState.Connected;
        new Thread(() => ReadMessages(reader)) { IsBackground = true }.Start();
    }

    public void Disconnect()
    {
        State = OpcClientState.Disconnected;
        _tcpClient?.Close();
    }

    public void Dispose()
    {
        Disconnect();
        _disposed = true;
        _changes.CompleteAdding();
    }

    public OpcValue ReadNode(OpcNodeId nodeId)
    {
        JsonObject response = Send(Request("read", nodeId));
        if (response["error"] is JsonNode error) return new OpcValue(null, new OpcStatus(error.GetValue<string>()), null);
        return ToValue(response);
    }

    public OpcStatus WriteNode(OpcNodeId nodeId, object value)
    {
        JsonObject request = Request("write", nodeId);
        request["value"] = JsonSerializer.SerializeToNode(value);
        return new OpcStatus(Send(request)["error"]?.GetValue<string>());
    }

    public OpcNodeInfo BrowseNode(OpcNodeId nodeId)
    {
        JsonObject response = Send(Request("browse", nodeId));
        if (response["error"] is JsonNode error) throw new InvalidOperationException($"Browse of {nodeId} failed: {error}");
        // Each child is given an empty child list, so Children() goes one level deep and deeper
        // levels need another BrowseNode. Opc.UaFx differs here: its Children() browses further on
        // its own.
        List<OpcNodeInfo> children = response["children"]!.AsArray()
            .Select(child => new OpcNodeInfo(
                new OpcNodeId(child!["id"]!.GetValue<string>(), nodeId.NamespaceIndex),
                child["type"] is JsonNode type ? (OpcDataType)type.GetValue<int>() : null,
                new List<OpcNodeInfo>()))
            .ToList();
        return new OpcNodeInfo(nodeId, null, children);
    }

    /// <summary>
    /// This stub takes a handler of node id and value and returns nothing. Opc.UaFx instead takes
    /// an OpcDataChangeReceivedEventHandler and returns the OpcSubscription it creates.
    /// </summary>
    public void SubscribeDataChange(OpcNodeId nodeId, Action<OpcNodeId, OpcValue> handler)
    {
        _subscriptions[nodeId] = handler;
        JsonObject response = Send(Request("subscribe", nodeId));
        if (response["error"] is JsonNode error) throw new InvalidOperationException($"Subscription of {nodeId} failed: {error}");
    }

    private static JsonObject Request(string operation, OpcNodeId nodeId)
        => new() { ["op"] = operation, ["ns"] = nodeId.NamespaceIndex, ["id"] = nodeId.ValueAsString };

    private static OpcValue ToValue(JsonObject message)
    {
        OpcDataType type = (OpcDataType)message["type"]!.GetValue<int>();
        object? value = message["value"] is JsonNode json ? OpcValue.FromJson(JsonSerializer.SerializeToElement(json), type) : null;
        DateTime timestamp = DateTime.Parse(message["ts"]!.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind);
        return new OpcValue(value, OpcStatus.Good, timestamp);
    }

    private JsonObject Send(JsonObject request)
    {
        lock (_requestLock)
        {
            if (State != OpcClientState.Connected || _writer == null) throw new InvalidOperationException("OpcClient is not connected");
            while (_responses.TryTake(out _)) { }
            _writer.WriteLine(request.ToJsonString());
            if (!_responses.TryTake(out JsonObject? response, RequestTimeout)) throw new TimeoutException($"No answer from {_serverAddress}");
            return response;
        }
    }

    private void ReadMessages(StreamReader reader)
    {
        try
        {
            while (reader.ReadLine() is string line)
            {
                JsonObject message = JsonNode.Parse(line)!.AsObject();
                if (message["op"]?.GetValue<string>() == "change") _changes.Add(message);
                else _responses.Add(message);
            }
        }
        catch (Exception)
        {
            // the connection was closed
        }
        State = OpcClientState.Disconnected;
    }

    private void DispatchChanges()
    {
        foreach (JsonObject change in _changes.GetConsumingEnumerable())
        {
            OpcNodeId nodeId = new(change["id"]!.GetValue<string>(), change["ns"]!.GetValue<int>());
            if (_subscriptions.TryGetValue(nodeId, out Action<OpcNodeId, OpcValue>? handler)) handler(nodeId, ToValue(change));
        }
    }
}
