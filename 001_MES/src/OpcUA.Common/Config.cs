/*
 * Settings types: the global config with its machine list and folders, each machine's identity,
 * job selection and OPC UA endpoint, and the SQL Server login that builds a connection string.
 */
namespace OpcUA.Common;

public class BaseConfig
{
    /// <summary>
    /// Only subclasses can assign this, through the protected setter, and it stays null until one
    /// does.
    /// </summary>
    public static BaseConfig Global { get; protected set; } = null!;

    public MachineConfig[]? Machines { get; init; }
    public string RootFolder { get; init; } = "";
    public string LogFileName { get; init; } = "";
}

public class MachineConfig
{
    public int Id { get; init; }
    public string Name { get; init; } = "";

    /// <summary>The machine whose rows this one reads and writes; itself when not set.</summary>
    public int? WorkForId { get; init; }

    /// <summary>"All", or jobs by their full or short name (KeepAliveJob or KeepAlive).</summary>
    public string[] JobTypes { get; init; } = [];
    public OpcUaConnectionConfig OpcUaConnection { get; init; } = new();

    /// <summary>
    /// Falls back to the machine's own Id: Id 3 with WorkForId unset gives 3, and with WorkForId 5
    /// it gives 5.
    /// </summary>
    public int GetWorkForId() => WorkForId ?? Id;
}

public class OpcUaConnectionConfig
{
    public string ServerAddress { get; init; } = "";
    public int NamespaceIndex { get; init; }
}

public struct SqlServerConfig
{
    public string Host { get; init; }
    public int? Port { get; init; }
    public string Database { get; init; }
    public string Username { get; init; }
    public string Password { get; init; }

    public readonly string CreateConnectionString()
    {
        // Port 1433 yields "Server=host,1433;", and without a port the server part is just the
        // host.
        var port = Port.HasValue ? $",{Port}" : "";
        return $"Server={Host}{port};" +
               $"Database={Database};" +
               $"User Id={Username};" +
               $"Password={Password};" +
               "TrustServerCertificate=True";
    }
}

public class DebugConfig
{
}
