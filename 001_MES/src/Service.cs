/*
 * Sets up and runs every configured machine in one process. Start initialises logging and rejects
 * an empty machine list or a repeated machine Id. It builds each MachineContext with its own
 * OpcUaManager and the factory's jobs, and starts one thread per machine only after all are
 * prepared. Stop shuts every machine down, ignoring individual failures.
 */
using MES.DAL;
using MES.Jobs;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using OpcUA.Common;

namespace MES;

public class Service
{
    /// <summary>
    /// Static, so all Service instances in the process share one list of machines.
    /// </summary>
    private static List<MachineContext> _machines = new List<MachineContext>();

    public void Start(BaseConfig config, ServiceParameters serviceParameters, Func<MachineContext, List<IJob>> jobsFactory)
    {
        try
        {
            // This runs first because later errors are reported through Log, and it needs
            // BaseConfig.Global already set.
            Log.Init();

            if (config.Machines == null || config.Machines.Length == 0)
            {
                Log.Error("No machines configured", null);
                return;
            }
            foreach (var machineConfig in config.Machines)
            {
                if (_machines.Any(x => x.Config.Id == machineConfig.Id))
                {
                    Log.Error($"Machine with ID {machineConfig.Id} is configured multiple times!", null);
                    // A duplicate Id ends Start before any machine thread is started, including
                    // those of machines already added.
                    return;
                }
                OpcUaManager opcUaManager = new OpcUaManager();
                MachineContext machineContext = new MachineContext(machineConfig, opcUaManager);

                List<IJob> jobs = jobsFactory(machineContext);
                // Nulls are removed again because the factory is supplied by the caller.
                jobs.RemoveAll(x => x == null);

                string message = $"Machine({machineConfig.Id}) {machineConfig.Name} (For: {machineConfig.WorkForId ?? machineConfig.Id}) - Jobs total: {jobs.Count}";
                var jobNames = jobs.Select(x => x.GetType().Name);
                Log.Trace(message + "\r\n - " + string.Join("\r\n - ", jobNames), machineContext);
                // Jobs must be assigned before the thread starts, because ThreadRun iterates them.
                machineContext.Jobs = jobs;
                _machines.Add(machineContext);
            }

            foreach (var machineContext in _machines)
            {
                machineContext.StartInThread();
            }
        }
        catch (Exception ex)
        {
            if (Log.Initialized)
            {
                Log.WriteException(ex, null);
            }
            else
            {
                // Without logging, startup errors are appended to a fixed file under c:\temp named
                // after the application.
                string FAILURE_LOG = $@"c:\temp\{serviceParameters.ApplicationName}-StartupError.txt";
                File.AppendAllText(FAILURE_LOG, $"{DateTime.Now} - {ex.Message}\r\n{ex.StackTrace}\r\n");
            }
        }
    }

    /// <summary>
    /// Returns the job when jobTypes contains All, the full type name or the name without its Job
    /// suffix, ignoring case, so FinishedOrderJob matches "finishedorder". The factory runs at most
    /// once, and no match returns null.
    /// </summary>
    public static IJob? CreateJobIfEnabled<T>(string[] jobTypes, Func<T?> factory) where T : class, IJob
    {
        string typeName = typeof(T).Name;
        string shortName = typeName;
        if (shortName.EndsWith("Job", StringComparison.OrdinalIgnoreCase))
        {
            shortName = shortName.Substring(0, shortName.Length - 3);
        }

        foreach (string jobType in jobTypes)
        {
            if ("All".Equals(jobType, StringComparison.OrdinalIgnoreCase))
            {
                return factory();
            }
            if (typeName.Equals(jobType, StringComparison.OrdinalIgnoreCase))
            {
                return factory();
            }
            if (shortName.Equals(jobType, StringComparison.OrdinalIgnoreCase))
            {
                return factory();
            }
        }
        return null;
    }

    public void Stop()
    {
        try
        {
            foreach (MachineContext machineContext in _machines)
            {
                // Each machine is stopped separately, so one failure does not prevent stopping the
                // rest.
                try
                {
                    machineContext.Stop();
                }
                catch { }
            }
        }
        catch { }
    }

    private static void RunMachine(MachineContext machineContext)
    {
        machineContext.OpcUaManager.Init(machineContext);
    }
}
