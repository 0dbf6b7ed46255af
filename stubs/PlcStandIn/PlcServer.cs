// Stand-in for the line's Siemens PLC: holds the data block tags of tags.txt with their OPC UA types,
// serves the OpcClient stand-in over loopback TCP (one JSON object a line), keeps the written values,
// stamps each change with its time and tells the subscribers of it.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Opc.UaFx;

namespace PlcStandIn;

public sealed class PlcServer
{
    private sealed record Tag(OpcDataType Type)
    {
        public object? Value { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    private sealed record Connection(StreamWriter Writer, HashSet<string> Subscriptions);

    private readonly Dictionary<string, Tag> _tags = new();
    private readonly List<string> _tagOrder = new();
    private readonly List<Connection> _connections = new();
    private readonly TcpListener _listener;

    /// <summary>Loads the tag list: a line "Type name" per tag (Type as OpcDataType), '#' starts a comment.</summary>
    public PlcServer(string tagListPath, int namespaceIndex, int port)
    {
        foreach (string line in File.ReadAllLines(tagListPath))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
            string[] parts = trimmed.Split(' ', 2, StringSplitOptions.TrimEntries);
            OpcDataType type = Enum.Parse<OpcDataType>(parts[0]);
            string key = new OpcNodeId(parts[1], namespaceIndex).ToString();
            object initial = type switch { OpcDataType.Boolean => false, OpcDataType.String => "", _ => 0 };
            _tags[key] = new Tag(type) { Value = OpcValue.FromJson(JsonSerializer.SerializeToElement(initial), type) };
            _tagOrder.Add(key);
        }
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        new Thread(AcceptClients) { IsBackground = true }.Start();
    }

    public void Stop() => _listener.Stop();

    /// <summary>Sets a tag from a JSON value; null when done, else the OPC UA status of the failure.</summary>
    public string? Write(string key, JsonElement json)
    {
        lock (_tags)
        {
            if (!_tags.TryGetValue(key, out Tag? tag)) return "BadNodeIdUnknown";
            object? value = OpcValue.FromJson(json, tag.Type);
            if (value == null) return "BadTypeMismatch";
            tag.Value = value;
            tag.Timestamp = DateTime.UtcNow;
            JsonObject change = Message(key, tag);
            change["op"] = "change";
            foreach (Connection connection in _connections.Where(x => x.Subscriptions.Contains(key)))
            {
                Send(connection, change);
            }
            return null;
        }
    }

    public JsonObject Read(string key)
    {
        lock (_tags)
        {
            return _tags.TryGetValue(key, out Tag? tag) ? Message(key, tag) : new JsonObject { ["error"] = "BadNodeIdUnknown" };
        }
    }

    private static JsonObject Message(string key, Tag tag)
    {
        int separator = key.IndexOf(";s=", StringComparison.Ordinal);
        return new JsonObject
        {
            ["ns"] = int.Parse(key["ns=".Length..separator]),
            ["id"] = key[(separator + 3)..],
            ["type"] = (int)tag.Type,
            ["value"] = JsonSerializer.SerializeToNode(tag.Value),
            ["ts"] = tag.Timestamp.ToString("o"),
        };
    }

    private JsonObject Browse(string key)
    {
        string prefix = key + ".";
        JsonArray children = new();
        lock (_tags)
        {
            foreach (string child in _tagOrder.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).Select(x => prefix + x[prefix.Length..].Split('.')[0]).Distinct())
            {
                children.Add(new JsonObject
                {
                    ["id"] = child[(child.IndexOf(";s=", StringComparison.Ordinal) + 3)..],
                    ["type"] = _tags.TryGetValue(child, out Tag? tag) ? (int)tag.Type : null,
                });
            }
        }
        return children.Count == 0 ? new JsonObject { ["error"] = "BadNodeIdUnknown" } : new JsonObject { ["children"] = children };
    }

    private void AcceptClients()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            catch (SocketException)
            {
                return;
            }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        Connection connection = new(new StreamWriter(client.GetStream()) { AutoFlush = true }, new HashSet<string>());
        lock (_tags) _connections.Add(connection);
        try
        {
            using StreamReader reader = new(client.GetStream());
            while (reader.ReadLine() is string line)
            {
                JsonObject request = JsonNode.Parse(line)!.AsObject();
                string key = new OpcNodeId(request["id"]!.GetValue<string>(), request["ns"]!.GetValue<int>()).ToString();
                JsonObject response = request["op"]!.GetValue<string>() switch
                {
                    "read" => Read(key),
                    "write" => Write(key, JsonSerializer.SerializeToElement(request["value"])) is string error ? new JsonObject { ["error"] = error } : new JsonObject(),
                    "browse" => Browse(key),
                    "subscribe" => Subscribe(connection, key),
                    string operation => new JsonObject { ["error"] = "BadServiceUnsupported: " + operation },
                };
                Send(connection, response);
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            lock (_tags) _connections.Remove(connection);
            client.Close();
        }
    }

    private JsonObject Subscribe(Connection connection, string key)
    {
        JsonObject value = Read(key);
        if (value.ContainsKey("error")) return value;
        lock (_tags) connection.Subscriptions.Add(key);
        value["op"] = "change";
        Send(connection, value);
        return new JsonObject();
    }

    private static void Send(Connection connection, JsonObject message)
    {
        lock (connection)
        {
            try
            {
                connection.Writer.WriteLine(message.ToJsonString());
            }
            catch (IOException)
            {
            }
        }
    }
}
