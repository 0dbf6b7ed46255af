// Test helpers: the PLC stand-in served in this process, a service run as its own process
// (the built MES or NiceLabelIntegrationService executable with a settings file of the test's own), and waiting.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MES;
using MES.DAL;
using MES.Managers;
using MES.Models;
using Opc.UaFx;
using Opc.UaFx.Client;
using OpcUA.Common;
using PlcStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MES.Tests;

public static class Wait
{
    /// <summary>
    /// Polls about every 100 ms and fails once more than the given seconds have passed; failure is
    /// only called then, so its message shows the state at the moment of failure.
    /// </summary>
    public static void Until(Func<bool> condition, Func<string> failure, int seconds = 15)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.Elapsed.TotalSeconds > seconds) Assert.Fail(failure());
            Thread.Sleep(100);
        }
    }
}

public sealed class Plc : IDisposable
{
    /// <summary>
    /// Serves the tags listed in tags.txt from the test output folder; Address reads the port back
    /// from the server after Start.
    /// </summary>
    private readonly PlcServer _server = new(Path.Combine(AppContext.BaseDirectory, "tags.txt"), 3, 0);
    private readonly OpcClient _client;

    public Plc()
    {
        _server.Start();
        _client = new OpcClient(Address);
        _client.Connect();
    }

    public string Address => $"opc.tcp://127.0.0.1:{_server.Port}";

    /// <summary>The tag of a path such as dataGlobalMESData.bKeepAlive: "dataGlobalMESData"."bKeepAlive".</summary>
    public static string Tag(string path) => string.Join(".", path.Split('.').Select(x => $"\"{x}\""));

    /// <summary>
    /// Nodes are addressed in namespace 3, the same index the service is given by
    /// ServiceProcess.Machines.
    /// </summary>
    public object? Get(string path) => _client.ReadNode(new OpcNodeId(Tag(path), 3)).Value;

    public void Set(string path, object value) => Assert.True(_client.WriteNode(new OpcNodeId(Tag(path), 3), value).IsGood, path);

    /// <summary>Sets the values (data and answers to clear), then raises the trigger.</summary>
    public void Run(string trigger, params (string Path, object Value)[] values)
    {
        // Writing the data and the cleared answers before the trigger means an Expect afterwards
        // cannot pass on an answer left from an earlier request.
        foreach ((string path, object value) in values) Set(path, value);
        Set(trigger, true);
    }

    public void Expect(params (string Path, object Value)[] values)
    {
        foreach ((string path, object value) in values)
        {
            // Compares with object.Equals, so the type must match too: a 16-bit tag equals
            // (short)0 but never a boxed int 0, which is why tests cast to short.
            Wait.Until(() => Equals(Get(path), value), () => $"{path} is '{Get(path)}', expected '{value}'");
        }
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Stop();
    }
}

public sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    /// <summary>Starts the built program with the settings as appsettings.INSTANCE.json beside it.</summary>
    public ServiceProcess(string program, string instance, object? settings, params string[] args)
    {
        // Climbs from the test output folder to the one holding MES.slnx; TrimEnd makes
        // GetDirectoryName drop a folder instead of only the trailing slash.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MES.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        // For a base directory such as bin/Debug/net10.0/ this gives Debug, so the service is
        // taken from the same build configuration as the tests.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        string project = program == "MES" ? "001_MES/src" : "002_NiceLabelIntegrationService/src/NiceLabelIntegrationService";
        string directory = Path.Combine(root, project, "bin", configuration, "net10.0");
        // With null settings no file is written and whatever settings file already lies beside the
        // program is used.
        if (settings != null) File.WriteAllText(Path.Combine(directory, $"appsettings.{instance}.json"), JsonSerializer.Serialize(settings));

        ProcessStartInfo start = new(Path.Combine(directory, program))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Directory.CreateTempSubdirectory("mes-tests").FullName,
        };
        start.ArgumentList.Add($"-instance:{instance}");
        foreach (string arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Lines from both streams arrive on other threads and share one builder, so every access
        // holds its lock; the handlers are attached before reading begins, so no line is missed.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public void WaitForOutput(string text) => Wait.Until(() => Output.Contains(text), () => $"No '{text}' in:\n{Output}");

    /// <summary>Stops the program as a service manager does (SIGTERM) and returns its exit code.</summary>
    public int Stop()
    {
        // Sends SIGTERM through the kill command, so this needs that command; a program that has
        // already exited just yields its code.
        if (!_process.HasExited) Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        return WaitForExit();
    }

    public int WaitForExit()
    {
        Assert.True(_process.WaitForExit(10000), "The program did not stop");
        // The untimed WaitForExit also waits for the redirected output to be read to its end, so
        // Output is complete once this returns.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }

    public static object Machines(Plc plc, params string[] jobTypes)
        => new[] { new { Id = 1, Name = "Line1", JobTypes = jobTypes, OpcUaConnection = new { ServerAddress = plc.Address, NamespaceIndex = 3 } } };

    /// <summary>
    /// The database path matches the one OpenDatabase builds from the same folder, so tests read
    /// the file the service writes.
    /// </summary>
    public static object MesSettings(string folder, Plc plc, params string[] jobTypes) => new
    {
        MES = new
        {
            RootFolder = folder,
            CacheFolder = Path.Combine(folder, "cache"),
            DatabasePath = Path.Combine(folder, "mes.sqlite"),
            Machines = Machines(plc, jobTypes),
        },
    };
}

/// <summary>The PLC stand-in and MES with all jobs, started with upgrade on a new SQLite database.</summary>
public sealed class MesFixture : IDisposable
{
    public MesFixture()
    {
        // Property initializers run before this body, so Plc is already started when its address
        // goes into the settings.
        Folder = Directory.CreateTempSubdirectory("mes-tests").FullName;
        // As StartTests checks, the upgrade argument makes MES run its migrations at start; no
        // test runs before "Connected to" is printed.
        Mes = new ServiceProcess("MES", "tests-jobs", ServiceProcess.MesSettings(Folder, Plc, "All"), "upgrade");
        Mes.WaitForOutput("Connected to");
    }

    public string Folder { get; }
    public Plc Plc { get; } = new();
    public ServiceProcess Mes { get; }

    /// <summary>The MES database as machine <paramref name="machineId"/> (working for <paramref name="workForId"/>) sees it.</summary>
    public static MesContextManager OpenDatabase(string folder, int machineId = 1, int? workForId = null)
    {
        // Replaces the process-wide config on every call; the assembly attribute above turns off
        // parallel test runs, so such calls do not overlap.
        MESConfig.SetGlobalConfig(new MESConfig { DatabasePath = Path.Combine(folder, "mes.sqlite") });
        return new MesContextManager(new MachineContext(new MachineConfig { Id = machineId, WorkForId = workForId }, new OpcUaManager()));
    }

    public MesContextManager OpenDatabase() => OpenDatabase(Folder);

    public void Dispose()
    {
        Mes.Dispose();
        Plc.Dispose();
    }
}
