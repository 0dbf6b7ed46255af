using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using Xunit;

namespace MES.Tests;

/// <summary>The PLC and SQL Server stand-ins and NiceLabelIntegrationService; the test plays NiceLabel on ScanData.</summary>
public sealed class NiceLabelFixture : IDisposable
{
    public NiceLabelFixture()
    {
        string folder = Directory.CreateTempSubdirectory("mes-tests").FullName;
        ScanDataPath = Path.Combine(folder, "nicelabel.sqlite");
        // The port given is 0; the one in use is read from SqlServer.Port after Start and put into
        // the service's settings.
        SqlServer = new TdsServer(ScanDataPath, 0);
        SqlServer.Start();
        Service = new ServiceProcess("NiceLabelIntegrationService", "tests-nicelabel", new
        {
            NiceLabelIntegrationService = new
            {
                RootFolder = folder,
                SqlServer = new { Host = "127.0.0.1", Port = SqlServer.Port, Database = "NiceLabel", Username = "nicelabel", Password = "nicelabel" },
                Machines = ServiceProcess.Machines(Plc, "All"),
            },
        });
        Service.WaitForOutput("Connected to");
    }

    public Plc Plc { get; } = new();
    public TdsServer SqlServer { get; }
    public string ScanDataPath { get; }
    public ServiceProcess Service { get; }

    /// <summary>
    /// Opens a new connection per call; ExecuteScalar gives the first column of the first row or
    /// null when there is none, and SQLite integers come back as long, hence 0L and 1L in the
    /// tests.
    /// </summary>
    public object? Sql(string sql)
    {
        using SqliteConnection db = new($"Data Source={ScanDataPath}");
        db.Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        Service.Dispose();
        SqlServer.Stop();
        Plc.Dispose();
    }
}

public class NiceLabelTests(NiceLabelFixture fixture) : IClassFixture<NiceLabelFixture>
{
    private const string ToNiceLabel = "dataFinalAssembly.Interface.ToNiceLabel.";
    private const string FromNiceLabel = "dataFinalAssembly.Interface.FromNiceLabel.";
    private readonly Plc _plc = fixture.Plc;

    [Fact]
    public void NiceLabelKeepAlive_writes_the_flag_back_false()
    {
        _plc.Set("dataGlobalNiceLabelData.bKeepAlive", true);
        _plc.Expect(("dataGlobalNiceLabelData.bKeepAlive", false));
    }

    /// <summary>Scans a DMC; NiceLabel, once the row is queued, sets Printed (unless null).</summary>
    private void Scan(string dmc, int? printed)
    {
        _plc.Run(ToNiceLabel + "bScanned", (ToNiceLabel + "sDMC", dmc), (ToNiceLabel + "sProductionOrder", "PO-N"), (ToNiceLabel + "sIndexNumber", "IDX-N"), (FromNiceLabel + "bScanProcessed", false));
        if (printed != null)
        {
            string row = $"FROM ScanData WHERE UniqueNumber = '{dmc}' AND PoNumber = 'PO-N' AND IndexNumber = 'IDX-N'";
            // Waits for the service's row with Printed 0, then sets Printed as NiceLabel would;
            // with null the row is left alone so the service has to give up on it.
            Wait.Until(() => Equals(fixture.Sql($"SELECT Printed {row}"), 0L), () => $"No queued ScanData row for {dmc}");
            fixture.Sql($"UPDATE ScanData SET Printed = {printed} WHERE UniqueNumber = '{dmc}'");
        }
        _plc.Expect((FromNiceLabel + "bScanProcessed", true));
    }

    [Fact]
    public void FinalAssemblyScan_hands_the_scan_to_NiceLabel_and_answers_printed()
    {
        Scan("DMC-N1", 1);
        _plc.Expect((FromNiceLabel + "iAlarmCode", (short)0), (FromNiceLabel + "sDMC", "DMC-N1"), (FromNiceLabel + "sProductionOrder", "PO-N"), (FromNiceLabel + "sIndexNumber", "IDX-N"), (FromNiceLabel + "sErrorMessage", ""));

        Scan("DMC-N1", 1);
        // The second Scan again waited for Printed 0 on DMC-N1 and the count is still 1, so a
        // repeated scan resets the existing row rather than adding another.
        Assert.Equal(1L, fixture.Sql("SELECT count(*) FROM ScanData WHERE UniqueNumber = 'DMC-N1'"));
    }

    [Fact]
    public void FinalAssemblyScan_answers_a_failed_print_a_missing_status_and_a_missing_DMC()
    {
        Scan("DMC-N2", 2);
        _plc.Expect((FromNiceLabel + "iAlarmCode", (short)1), (FromNiceLabel + "sErrorMessage", "NiceLabel was unable to print"));

        Scan("DMC-N3", null);
        // With no Printed value set the service answers a timeout; an empty DMC is answered
        // without any row being waited for.
        _plc.Expect((FromNiceLabel + "iAlarmCode", (short)1), (FromNiceLabel + "sErrorMessage", "Print status report timed out"));

        Scan("", null);
        _plc.Expect((FromNiceLabel + "iAlarmCode", (short)1), (FromNiceLabel + "sErrorMessage", "No DMC value was set"));
    }
}
