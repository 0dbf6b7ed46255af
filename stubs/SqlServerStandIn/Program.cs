// Command line of the SQL Server stand-in (see TdsServer): [--port 1433] [--db nicelabel.sqlite]
namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int index = Array.IndexOf(args, "--port");
        int port = index >= 0 ? int.Parse(args[index + 1]) : 1433;
        index = Array.IndexOf(args, "--db");
        string databasePath = index >= 0 ? args[index + 1] : "nicelabel.sqlite";
        TdsServer server = new(databasePath, port);
        server.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, ScanData in {Path.GetFullPath(databasePath)}");
        Thread.Sleep(Timeout.Infinite);
    }
}
