/*
 * Starts MES or NiceLabelIntegrationService as separate processes, each with a fresh folder, to
 * check start-up: migration, job selection by JobTypes, the created tables, a clean exit on
 * SIGTERM, and the handling of a bad instance or no machines.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace MES.Tests;

public class StartTests
{
    /// <summary>
    /// All selects 10 jobs; the lower-case "parameter" is expected to select ParameterJob alongside
    /// KeepAliveJob.
    /// </summary>
    [Theory]
    [InlineData(10, "All")]
    [InlineData(2, "KeepAliveJob", "parameter")]
    public void Start_upgrades_the_database_runs_the_jobs_JobTypes_selects_and_stops_on_SIGTERM(int jobCount, params string[] jobTypes)
    {
        using Plc plc = new();
        string folder = Directory.CreateTempSubdirectory("mes-tests").FullName;
        using ServiceProcess mes = new("MES", "tests-start", ServiceProcess.MesSettings(folder, plc, jobTypes), "upgrade");

        mes.WaitForOutput("Connected to");
        Assert.Contains("Running migration... OK", mes.Output);
        Assert.Contains($"Jobs total: {jobCount}", mes.Output);
        if (jobCount == 2)
        {
            Assert.Contains(" - KeepAliveJob", mes.Output);
            Assert.Contains(" - ParameterJob", mes.Output);
        }
        using SqliteConnection db = new($"Data Source={Path.Combine(folder, "mes.sqlite")}");
        db.Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('FinalAssemblyScans', 'Orders', 'PalletInFeeds', 'PalletOutFeeds', 'Recipes', 'ProcessDatas', 'Stems')";
        Assert.Equal(7L, command.ExecuteScalar());

        Assert.Equal(0, mes.Stop());
        Assert.Contains("Service exited", mes.Output);
    }

    [Fact]
    public void Start_refuses_an_invalid_instance_and_reports_no_machines()
    {
        using ServiceProcess invalid = new("MES", "a/b", null);
        // A Unix parent sees only the low 8 bits of the exit code, so -2 is read as 254; settings
        // are null so no file named after the bad instance is written.
        Assert.Equal(-2 & 0xFF, invalid.WaitForExit());

        string folder = Directory.CreateTempSubdirectory("mes-tests").FullName;
        using ServiceProcess noMachines = new("NiceLabelIntegrationService", "tests-empty", new { NiceLabelIntegrationService = new { RootFolder = folder } });
        noMachines.WaitForOutput("No machines configured");
    }
}
