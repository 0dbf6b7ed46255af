/*
 * Watches a PLC trigger tag over OPC UA and, for each new true trigger with good quality, reads
 * the DMC, production order and index number tags, hands them to the ScanData table through
 * NiceLabelDalManager, and waits for the print result. ValueChanged stores the latest trigger
 * value in a field, and Run later reads that field, so change notifications must arrive before Run
 * can act. The result goes back to the PLC through the nested response class. That class writes
 * the FromNiceLabel tags, and each final result sets the bScanProcessed flag last. ProcessScan's
 * catch and finally blocks make sure an error result is written when a scan fails after the
 * outputs were cleared.
 */
using MES;
using MES.Jobs;
using MES.Managers;
using MES.Models;
using Microsoft.Data.SqlClient;
using NiceLabelIntegrationService.Managers;
using NiceLabelIntegrationService.Models;
using Opc.UaFx;
using OpcUA.Common;

namespace NiceLabelIntegrationService.Jobs;

class FinalAssemblyScanJob : IJob
{
    /// <summary>
    /// The only subscribed tag. The three data tags below are read on demand inside ProcessScan,
    /// not through change notifications.
    /// </summary>
    private readonly OpcNodeId _tagTrigger;
    private readonly OpcNodeId _tagDataDmc;
    private readonly OpcNodeId _tagDataProductionOrder;
    private readonly OpcNodeId _tagDataIndexNumber;
    readonly MachineContext _machineContext;

    public FinalAssemblyScanJob(MachineContext machineContext)
    {
        _machineContext = machineContext;
        _tagTrigger = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToNiceLabel\".\"bScanned\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataDmc = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToNiceLabel\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataProductionOrder = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToNiceLabel\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        _tagDataIndexNumber = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToNiceLabel\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    /// <summary>
    /// Returning only the trigger means only its changes reach ValueChanged. The scan data is read
    /// fresh when a scan is processed.
    /// </summary>
    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return _tagTrigger;
    }

    /// <summary>
    /// Latest trigger value, written by ValueChanged and consumed by Run.
    /// </summary>
    ObcValue<bool> trigger;

    /// <summary>
    /// Timestamp of the last trigger handled. While the PLC leaves the trigger true with the same
    /// timestamp, further Run calls do nothing.
    /// </summary>
    DateTime lastUsedTriggerDateTime;

    public void Init(bool force = false)
    {
    }

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        // Node ids are matched by their string form, so changes to any other tag leave the trigger
        // untouched.
        if (obcValueChange.Tag.ValueAsString == _tagTrigger.ValueAsString)
        {
            DataManager.TryCastGet(obcValueChange, ref trigger);
        }
    }

    public void Run()
    {
        // Acts only on a true, good-quality trigger whose timestamp differs from the last one
        // handled. For example, a trigger at timestamp T1 is processed once. Later calls still see
        // T1 and return early until the PLC writes again and a new timestamp arrives.
        if (!trigger.Value) return;
        if (!trigger.Quality) return;
        if (trigger.Timestamp == lastUsedTriggerDateTime) return;
        // The timestamp is recorded before processing, so a scan that fails is not retried for the
        // same trigger.
        lastUsedTriggerDateTime = trigger.Timestamp;
        ProcessScan();
    }

    /// <summary>
    /// IsEmpty starts false and becomes true only after Clear. It tells ProcessScan whether the
    /// outputs were wiped without a final result being written afterwards.
    /// </summary>
    class FinalAssemblyScanResponse : ComplexNodeWithValues
    {
        private readonly OpcNodeId _tagScanProcessed;
        private readonly OpcNodeId _tagAlarmCode;
        private readonly OpcNodeId _tagProductionOrder;
        private readonly OpcNodeId _tagDMC;
        private readonly OpcNodeId _tagIndexNumber;
        private readonly OpcNodeId _tagErrorMessage;
        private readonly MachineContext _machineContext;

        public FinalAssemblyScanResponse(MachineContext machineContext)
        {
            _machineContext = machineContext;
            _tagScanProcessed = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromNiceLabel\".\"bScanProcessed\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagAlarmCode = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromNiceLabel\".\"iAlarmCode\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagProductionOrder = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromNiceLabel\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDMC = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromNiceLabel\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagIndexNumber = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromNiceLabel\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagErrorMessage = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromNiceLabel\".\"sErrorMessage\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public bool IsEmpty { get; private set; }

        /// <summary>
        /// Writes bScanProcessed false first and blanks the remaining outputs, so the PLC sees "not
        /// processed" while the print result is pending.
        /// </summary>
        public void Clear()
        {
            IsEmpty = true;

            // Final assembly
            _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, false);
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.UnknownError);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
            _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Unknown error");
        }
        /// <summary>
        /// Writes the error payload before setting bScanProcessed to true, so the PLC finds the
        /// alarm code and message in place when it sees the flag.
        /// </summary>
        public void SetError(string errorMessage)
        {
            Log.Error("FinalAssemblyScanResponse error: " + errorMessage, _machineContext);

            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.UnknownError);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
            _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
            // A null message falls back to "Unknown error".
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, errorMessage?.TrimErrorMessage() ?? "Unknown error");
            _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, true);
            IsEmpty = false;
        }

        /// <summary>
        /// Echoes the scanned values back with a success alarm code. The processed flag is written
        /// last, as in SetError.
        /// </summary>
        public void SetSuccess(string dmc, string productionOrder, string stemIndexNumber)
        {
            _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.Success);
            _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, productionOrder);
            _machineContext.OpcUaManager.WriteTag(_tagDMC, dmc);
            _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, stemIndexNumber);
            _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "");
            _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, true);
            IsEmpty = false;
        }
    }

    private void ProcessScan()
    {
        // A fresh response is created per scan. Until Clear runs, IsEmpty is false, so the finally
        // block does not act on early validation failures that have already written an error.
        FinalAssemblyScanResponse response = new(_machineContext);
        bool success = false;
        try
        {
            // Each unreadable tag writes its own error and ends the scan before any database work
            // starts.
            if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataDmc, out string dmc, out string dmcError))
            {
                response.SetError("Could not read DMC value: " + dmcError);
                return;
            }
            if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataProductionOrder, out string productionOrder, out string productionOrderError))
            {
                response.SetError("Could not read Production order value: " + productionOrderError);
                return;
            }
            if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataIndexNumber, out string indexNumber, out string indexNumberError))
            {
                response.SetError("Could not read Index number value: " + indexNumberError);
                return;
            }

            // Empty strings are rejected after all three reads succeed, so the first missing value
            // found is the one reported.
            if (string.IsNullOrEmpty(dmc))
            {
                response.SetError("No DMC value was set");
                return;
            }
            if (string.IsNullOrEmpty(productionOrder))
            {
                response.SetError("No ProductionOrder value was set");
                return;
            }
            if (string.IsNullOrEmpty(indexNumber))
            {
                response.SetError("No IndexNumber value was set");
                return;
            }

            // Outputs are wiped only after validation passes, just before the database round trip,
            // which can take about 5.5 seconds.
            response.Clear();

            // A new DAL instance per scan reads the global SQL settings. The connection is
            // disposed when the using block ends, on both return and exception.
            NiceLabelDalManager nicelabel = new();
            using (SqlConnection con = nicelabel.GetOpenConnection())
            {
                // Upserts the row with Printed reset to 0, then polls that same key for
                // NiceLabel's result.
                nicelabel.SendScanData(con, productionOrder, dmc, indexNumber);
                ScanDataPrintedStatus? status = nicelabel.WaitForStatusResponse(con, productionOrder, dmc, indexNumber);

                // PrintSuccess leaves the using block and reaches SetSuccess. A null status means
                // no final state arrived before the polling window ended.
                switch (status)
                {
                    case ScanDataPrintedStatus.PrintSuccess:
                        break;
                    case ScanDataPrintedStatus.PrintFailure:
                        response.SetError("NiceLabel was unable to print");
                        return;
                    default:
                        if (status is null)
                        {
                            response.SetError($"Print status report timed out");
                        }
                        else
                        {
                            response.SetError($"Unknown print status: {status.Value}");
                        }

                        return;
                }
            }

            response.SetSuccess(dmc, productionOrder, indexNumber);
            // Marks that the success result was written, so the catch does not overwrite it. If
            // SetSuccess itself throws, success is still false and an error is reported instead.
            success = true;
            return;
        }
        catch (Exception ex)
        {
            // Covers connection failures, SQL errors rethrown by WaitForStatusResponse, and OPC
            // write failures alike.
            Log.Error("Exception when getting order: " + ex.Message, _machineContext);
            if (!success)
            {
                response.SetError("Technical error: " + ex.Message);
            }

        }
        finally
        {
            // If Clear ran but no later result was written, for example because SetError in the
            // catch threw, an error result is still sent so bScanProcessed does not stay false.
            if (response.IsEmpty)
            {
                response.SetError("Unknown error");
            }
        }
    }
}
