/*
 * Hosts the shared MES Service under Topshelf for one named instance. It validates the instance
 * name, loads the base and instance-specific appsettings files from the executable's folder, binds
 * the NiceLabelIntegrationService section, and publishes it as the global config before the host
 * starts, because the DAL reads it. The jobs factory builds the enabled keep-alive and final
 * assembly scan jobs for each machine context.
 */
using Microsoft.Extensions.Configuration;
using MES;
using MES.Models;
using System.Diagnostics;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using MES.Jobs;
using System.Collections.Generic;
using NiceLabelIntegrationService.Jobs;
using NiceLabelIntegrationService.Managers;

namespace NiceLabelIntegrationService;

class Program
{
    public const bool NICELABEL_SQL_TEST_BY_LOGGING = false;

    /// <summary>
    /// Upserts one sample scan row through the DAL, using the same path as a real scan.
    /// </summary>
    private static void TestDb()
    {
        NiceLabelDalManager dal = new();
        using SqlConnection con = dal.GetOpenConnection();
        string poNumber = "PO123";
        string uniqueNumber = "DMC123";
        string indexNumber = "IN123";
        dal.SendScanData(con, poNumber, uniqueNumber, indexNumber);
    }

    static void Main(string[] args)
    {
        string instance = MES.Program.GetServiceInstance(args);
        // The instance name becomes part of the appsettings file name, so it must be non-blank and
        // contain no invalid file-name characters. Otherwise the process exits with code -2.
        if (string.IsNullOrWhiteSpace(instance) || instance.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
        {
            Console.Error.WriteLine($"No or invalid instance is set (-instance:instanceName): {instance}");
            Environment.ExitCode = -2;
            return;
        }

        ServiceParameters serviceParameters = new()
        {
            ApplicationName = "NiceLabelIntegrationService",
            ConfigSection = "NiceLabelIntegrationService",
            Instance = instance,
        };

        Func<MachineContext, List<IJob>> jobsFactory = (machineContext) =>
        {
            // Constructed before the enabled check, so its constructor registers it on the machine
            // context whatever the job settings say.
            NiceLabelKeepAliveJob keepAliveJob = new(machineContext);

            List<IJob> jobs = new()
            {
                Service.CreateJobIfEnabled<NiceLabelKeepAliveJob>(machineContext.Config.JobTypes, () => keepAliveJob),

                Service.CreateJobIfEnabled<FinalAssemblyScanJob>(machineContext.Config.JobTypes, () => new(machineContext)),
            };

            // Null entries are dropped, leaving only the jobs that were actually created.
            jobs.RemoveAll(x => x == null);
            return jobs;
        };

        // Settings are located next to the executable rather than the working directory.
        FileInfo applicationLocation = new(Process.GetCurrentProcess().MainModule.FileName ?? Directory.GetCurrentDirectory());

        // Both files are required. The instance file is added last, so its values override the
        // base file's values for the same keys.
        IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(applicationLocation.DirectoryName)
            .AddJsonFile("appsettings.json", optional: false)
            .AddJsonFile($"appsettings.{serviceParameters.Instance}.json", optional: false)
            .Build();

        NiceLabelIntegrationConfig config = configuration.GetSection(serviceParameters.ConfigSection).Get<NiceLabelIntegrationConfig>();

        NiceLabelIntegrationConfig.SetGlobalConfig(config);

        // Blocks while the service runs. Topshelf's return code becomes the process exit code.
        var rc = Topshelf.HostFactory.Run(host =>
        {
            host.Service<Service>(service =>
            {
                service.ConstructUsing(() => new Service());
                service.WhenStarted(ss => ss.Start(config, serviceParameters, jobsFactory));
                service.WhenStopped(ss => ss.Stop());

            });


            // The instance name lets several installations run side by side, each with its own
            // appsettings file.
            host.SetInstanceName(instance);
            host.RunAsLocalService();

            host.SetDisplayName("NiceLabelIntegrationService");
            host.SetDescription("NiceLabelIntegrationService");
            host.SetServiceName("NiceLabelIntegrationService");
        });

        Environment.ExitCode = (int)rc;
    }
}
