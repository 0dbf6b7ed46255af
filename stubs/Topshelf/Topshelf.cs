// Stand-in for the Topshelf Windows service host, which no registry serves here.
// It holds only what both Program.Main call: it runs the service in the console,
// constructs and starts it, waits for Ctrl+C or SIGTERM, then stops it.
using System.Runtime.InteropServices;

namespace Topshelf;

public enum TopshelfExitCode
{
    Ok = 0,
    ServiceStartFailed = 1,
}

public static class HostFactory
{
    /// <summary>
    /// Always runs in the console, unlike Topshelf, which first reads command-line verbs such as
    /// install or start.
    /// </summary>
    public static TopshelfExitCode Run(Action<HostConfigurator> configure)
    {
        HostConfigurator host = new();
        configure(host);
        return host.RunInConsole();
    }
}

public class HostConfigurator
{
    private Func<TopshelfExitCode>? _run;

    public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
    {
        ServiceConfigurator<T> service = new();
        configure(service);
        _run = service.Run;
    }

    /// <summary>
    /// These ignore their arguments, unlike Topshelf, which records them as service settings.
    /// </summary>
    public void SetInstanceName(string instanceName) { }
    public void RunAsLocalService() { }
    public void SetDisplayName(string displayName) { }
    public void SetDescription(string description) { }
    public void SetServiceName(string serviceName) { }

    internal TopshelfExitCode RunInConsole() => _run?.Invoke() ?? TopshelfExitCode.ServiceStartFailed;
}

public class ServiceConfigurator<T> where T : class
{
    private Func<T>? _factory;
    private Action<T>? _started;
    private Action<T>? _stopped;

    public void ConstructUsing(Func<T> factory) => _factory = factory;
    public void WhenStarted(Action<T> started) => _started = started;
    public void WhenStopped(Action<T> stopped) => _stopped = stopped;

    internal TopshelfExitCode Run()
    {
        if (_factory == null) return TopshelfExitCode.ServiceStartFailed;
        using ManualResetEventSlim stopRequested = new();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopRequested.Set(); };
        using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; stopRequested.Set(); });

        T service = _factory();
        _started?.Invoke(service);
        stopRequested.Wait();
        _stopped?.Invoke(service);
        return TopshelfExitCode.Ok;
    }
}
