/*
 * Passes scan data to the ScanData SQL table and polls it for the print result. SendScanData
 * upserts a row keyed by production order, unique number and index number with Printed set to 0.
 * WaitForStatusResponse then re-reads Printed until it reaches a final state or about 5.5 seconds
 * pass. Callers open the connection with GetOpenConnection, own its disposal, and pass it to both
 * calls. The connection string comes from the global config, so SetGlobalConfig must run before
 * this class is constructed.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using MES;
using NiceLabelIntegrationService.Models;

namespace NiceLabelIntegrationService.Managers;

class NiceLabelDalManager
{
    /// <summary>
    /// These names serve as the SQL parameter names and, for Printed, as the column read back.
    /// </summary>
    private const string FIELD_INDEX_NUMBER = "IndexNumber";
    private const string FIELD_PO_NUMBER = "PoNumber";
    private const string FIELD_UNIQUE_NUMBER = "UniqueNumber";
    private const string FIELD_PRINTED = "Printed";

    /// <summary>
    /// Resetting Printed to 0 on an existing row means a rescan of the same item is queued again,
    /// and an earlier result is not read as the new one.
    /// </summary>
    private const string UPDATE_SQL = $"""
    UPDATE
        ScanData
        SET
            Printed = 0
        WHERE
            PoNumber = @PoNumber
            AND UniqueNumber = @UniqueNumber
            AND IndexNumber = @IndexNumber
    """;

    private const string INSERT_SQL = $"""
    INSERT INTO
        ScanData
        (
            PoNumber,
            UniqueNumber,
            IndexNumber,
            Printed
        )
        VALUES
        (
            @PoNumber,
            @UniqueNumber,
            @IndexNumber,
            0
        )
    """;

    private const string SELECT_SQL = $"""
    SELECT
        Printed
    FROM
        ScanData
    WHERE
        PoNumber = @PoNumber
        AND UniqueNumber = @UniqueNumber
        AND IndexNumber = @IndexNumber
    """;

    readonly string _connectionString;

    public NiceLabelDalManager()
    {
        NiceLabelIntegrationConfig config = NiceLabelIntegrationConfig.Global;
        _connectionString = config.SqlServer.CreateConnectionString();
    }

    /// <summary>
    /// If Open fails, the connection is disposed and the exception rethrown. On success, the caller
    /// owns the open connection.
    /// </summary>
    public SqlConnection GetOpenConnection()
    {
        SqlConnection con = null;
        try
        {
            con = new SqlConnection(_connectionString);
            con.Open();
        }
        catch
        {
            con?.Dispose();
            throw;
        }

        return con;
    }

    /// <summary>
    /// Returns null when no row matches the key. Otherwise the integer is cast to the enum without
    /// checking that it is a defined member.
    /// </summary>
    private ScanDataPrintedStatus? GetScanDataPrintedStatus(SqlConnection con, string poNumber, string uniqueNumber, string indexNumber)
    {
        using SqlCommand cmd = con.CreateCommand();

        cmd.CommandText = SELECT_SQL;
        cmd.Parameters.AddWithValue(FIELD_INDEX_NUMBER, indexNumber);
        cmd.Parameters.AddWithValue(FIELD_PO_NUMBER, poNumber);
        cmd.Parameters.AddWithValue(FIELD_UNIQUE_NUMBER, uniqueNumber);

        using SqlDataReader reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;

        int iPrinted = reader.GetOrdinal(FIELD_PRINTED);
        return (ScanDataPrintedStatus)reader.GetInt32(iPrinted);
    }

    /// <summary>
    /// Polls every 500 ms until the elapsed time reaches 5500 ms, which gives about 11 reads when
    /// queries are fast. Only PrintSuccess or PrintFailure end the loop early. A missing row or
    /// QueuedForPrint keeps polling, and null is returned on timeout.
    /// </summary>
    public ScanDataPrintedStatus? WaitForStatusResponse(SqlConnection con, string poNumber, string uniqueNumber, string indexNumber)
    {
        Exception exception = null;
        Stopwatch sw = Stopwatch.StartNew();
        do
        {
            try
            {
                ScanDataPrintedStatus? result = GetScanDataPrintedStatus(con, poNumber, uniqueNumber, indexNumber);
                switch (result)
                {
                    case ScanDataPrintedStatus.PrintSuccess:
                    case ScanDataPrintedStatus.PrintFailure:
                        return result;
                }
                // A successful read clears any earlier exception, so only a failure on the last
                // attempt is rethrown after the loop instead of returning null.
                exception = null;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            Thread.Sleep(500);
        } while (sw.ElapsedMilliseconds < 5500);

        if (exception is not null)
        {
            throw exception;
        }
        return null;
    }

    /// <summary>
    /// Tries UPDATE first and INSERTs only when no row matched. The two statements run separately
    /// on the caller's connection.
    /// </summary>
    public void SendScanData(SqlConnection con, string poNumber, string uniqueNumber, string indexNumber)
    {
        using (SqlCommand cmd = con.CreateCommand())
        {
            cmd.CommandText = UPDATE_SQL;
            cmd.Parameters.AddWithValue(FIELD_INDEX_NUMBER, indexNumber);
            cmd.Parameters.AddWithValue(FIELD_PO_NUMBER, poNumber);
            cmd.Parameters.AddWithValue(FIELD_UNIQUE_NUMBER, uniqueNumber);

            var updatedRows = cmd.ExecuteNonQuery();

            // Any positive count counts as an update. Every matching row has been reset to 0.
            if (updatedRows > 0)
            {
                // Updated
                return;
            }
        }

        using (SqlCommand cmd = con.CreateCommand())
        {
            cmd.CommandText = INSERT_SQL;
            cmd.Parameters.AddWithValue(FIELD_INDEX_NUMBER, indexNumber);
            cmd.Parameters.AddWithValue(FIELD_PO_NUMBER, poNumber);
            cmd.Parameters.AddWithValue(FIELD_UNIQUE_NUMBER, uniqueNumber);

            cmd.ExecuteNonQuery();
        }
    }
}
