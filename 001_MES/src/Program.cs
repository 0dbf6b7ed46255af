/*
 * Entry point that picks a service instance from the command line and loads appsettings.json plus
 * an instance-specific file. It publishes the bound MESConfig globally, runs a database migration
 * on request and then hands control to Topshelf. The job factory it builds is called by Service
 * once per configured machine. Exit code -2 means a missing or invalid instance and -1 a failed
 * migration; otherwise the Topshelf result is returned.
 */
using MES.DAL;
using MES.Jobs;
using MES.Models;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Topshelf;

namespace MES;
public class Program
{
    public const bool SQL_LITE_TEST = false;
    public const bool TEST_WRITE = false;
    public const bool IGNORE_KEEPALIVE_LOGGING = true;

    private static Regex instanceRegex = new Regex(@"\-instance:(?<instance>[\w]+)\b", RegexOptions.IgnoreCase);

    private static bool HasArgument(string[] args, string argumentName)
    {
        // Matches whole arguments ignoring case, so "UPGRADE" matches "upgrade" but "-upgrade"
        // does not; null args give false.
        return args is not null && args.Any(x => argumentName.Equals(x, StringComparison.OrdinalIgnoreCase));
    }

    public static string? GetServiceInstance(string[] args)
    {

        string? instance = null;
        // With no arguments the instance is "test"; if arguments exist but none selects an
        // instance, null is returned.
        if (args.Length == 0)
        {
            instance = "test";
        }
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // The prefix form ignores case, and "-instance:line1" yields "line1"; the first
            // matching argument wins.
            if (arg.StartsWith("-instance:", StringComparison.OrdinalIgnoreCase))
            {
                instance = arg.Substring("-instance:".Length);
                break;
            }
            // The separate form needs exact case and a following argument, so "-instance" followed
            // by "A1" yields A1.
            if (arg == "-instance" && i + 1 < args.Length)
            {
                string nextArg = args[i + 1];
                // A quoted value such as "x" becomes x, while a value of just two quote marks is
                // kept unchanged.
                if (nextArg.StartsWith('"') && nextArg.EndsWith('"') && nextArg.Length > 2)
                {
                    instance = nextArg.Substring(1, nextArg.Length - 2);
                    break;
                }
                instance = nextArg;
                break;
            }
        }
        return instance;
    }

    public static void Main(string[] args)
    {

        try
        {
            string? instance = GetServiceInstance(args);
            // The instance becomes part of the settings file name, so blank values and characters
            // not allowed in file names are rejected.
            if (string.IsNullOrWhiteSpace(instance) || instance.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                Console.Error.WriteLine("No or invalid instance is set (-instance:instanceName): " + instance);
                Environment.ExitCode = -2;
                return;
            }
            Console.WriteLine($"{nameof(TEST_WRITE)}: {TEST_WRITE}");
            Console.WriteLine($"{nameof(IGNORE_KEEPALIVE_LOGGING)}: {IGNORE_KEEPALIVE_LOGGING}");

            ServiceParameters serviceParameters = new ServiceParameters()
            {
                ApplicationName = "MES",
                ConfigSection = "MES",
                Instance = instance,
            };

            // Each entry is null unless the machine's JobTypes enables that job, and the nulls are
            // removed. The list order is the order in which MachineContext calls ValueChanged and
            // Run.
            Func<MachineContext, List<IJob>> jobsFactory = (machineContext) =>
            {
                OpcUA.Common.MachineConfig machineConfig = machineContext.Config;
                // The keep-alive job is constructed for every machine, even when not enabled; its
                // factory lambda only returns this instance.
                KeepAliveJob keepAliveJob = new KeepAliveJob(machineContext);
                List<IJob> jobs = new List<IJob>()
                {
                    Service.CreateJobIfEnabled<FinishedOrderJob>(machineConfig.JobTypes, () => new FinishedOrderJob(machineContext)),
                    Service.CreateJobIfEnabled<KeepAliveJob>(machineConfig.JobTypes, () => keepAliveJob),
                    Service.CreateJobIfEnabled<NewOrderJob>(machineConfig.JobTypes, () => new NewOrderJob(machineContext)),
                    Service.CreateJobIfEnabled<ParameterJob>(machineConfig.JobTypes, () => new ParameterJob(machineContext)),
                    Service.CreateJobIfEnabled<PalletInfeedJob>(machineConfig.JobTypes, () => new PalletInfeedJob(machineContext)),
                    Service.CreateJobIfEnabled<PalletOutfeedJob>(machineConfig.JobTypes, () => new PalletOutfeedJob(machineContext)),
                    Service.CreateJobIfEnabled<ProcessJob>(machineConfig.JobTypes, () => new ProcessJob(machineContext)),

                    Service.CreateJobIfEnabled<StemValidationJob>(machineConfig.JobTypes, () => new StemValidationJob(machineContext)),
                    Service.CreateJobIfEnabled<StemCreationJob>(machineConfig.JobTypes, () => new StemCreationJob(machineContext)),
                    Service.CreateJobIfEnabled<FinalAssemblyScanJob>(machineConfig.JobTypes, () => new FinalAssemblyScanJob(machineContext)),
                };
                jobs.RemoveAll(x => x == null);
                return jobs;
            };

            IConfigurationRoot configurationRoot = new ConfigurationBuilder()
                .SetBasePath(new FileInfo(Process.GetCurrentProcess().MainModule?.FileName ?? Directory.GetCurrentDirectory()).DirectoryName!)
                .AddJsonFile($"appsettings.json", optional: false)
                .AddJsonFile($"appsettings.{serviceParameters.Instance}.json", optional: false)
                .Build();


            MESConfig config = configurationRoot.GetSection(serviceParameters.ConfigSection).Get<MESConfig>()!;
            // This must come before Log.Init in Service.Start, which reads the log folder and file
            // name from BaseConfig.Global.
            MESConfig.SetGlobalConfig(config);

            try
            {
                // An "upgrade" argument in any case runs the migration, and the service is still
                // hosted afterwards.
                if (HasArgument(args, "upgrade"))
                {
                    Console.Write("Running migration... ");
                    using (MesContextManager mesContext = new MesContextManager())
                    {
                        mesContext.Migrate();
                        Console.WriteLine("OK");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed migration ends the program before any service is hosted.
                Console.Error.WriteLine("Exception: " + ex.Message);
                Environment.ExitCode = -1;
                return;
            }

            TopshelfExitCode rc = HostFactory.Run(host =>
            {
                host.Service<Service>(service =>
                {
                    service.ConstructUsing(() => new Service());
                    service.WhenStarted(ss => ss.Start(config, serviceParameters, jobsFactory));
                    service.WhenStopped(ss => ss.Stop());
                });
                // The instance name distinguishes this installation from other MES instances on
                // the same host.
                host.SetInstanceName(instance);
                host.RunAsLocalService();
                host.SetDisplayName("MES");                       //Setting the DisplayName of the service
                host.SetDescription("MES");                       //Setting the Description of the service
                host.SetServiceName("MES");                       //Setting the Service Name                        

            });
            Environment.ExitCode = (int)rc;
        }
        catch (Exception ex)
        {
            // Errors raised before Log.Init go to StartupError.txt in the application base
            // directory, overwriting it.
            if (Log.Initialized)
            {
                Log.WriteException(ex, null);
            }
            else
            {
                File.WriteAllText(Log.STARTUP_ERROR_LOG_PATH, $"{DateTime.Now} - {ex.Message}\r\n{ex.StackTrace}\r\n");
            }
        }
        finally
        {
            Log.Trace("Service exited", null);
        }
    }

    private static void OASDValuesChangedAll(string[] Tags, object[] Values, bool[] Qualities, DateTime[] TimeStamps)
    {

    }
}
