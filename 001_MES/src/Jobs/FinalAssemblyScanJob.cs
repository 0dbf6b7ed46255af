/*
 * Watches a PLC scan trigger over OPC UA and handles each trigger reading that is true, of good
 * quality and carries a new timestamp. For each such reading it reads the DMC, production order
 * and index number from the ToMES tags, stores them through FinalAssemblyScanDalManager, and
 * writes the result to the FromMES tags. The job runner uses GetReadTagNames to learn which tag to
 * watch, passes changes to ValueChanged, and calls Run repeatedly. ProcessScan builds a
 * FinalAssemblyScanResponse that writes each result tag on its own, with bScanProcessed written
 * last.
 */
using MES.DAL;
using OpcUA.Common;
using Opc.UaFx;
using MES.Models;
using MES.Models.DAL;
using MES.Managers;

namespace MES.Jobs
{
    class FinalAssemblyScanJob : IJob
    {
        /// <summary>
        /// Node ids are resolved once here from the configured namespace index and reused for every
        /// read.
        /// </summary>
        private readonly OpcNodeId _tagTrigger;
        private readonly OpcNodeId _tagDataDmc;
        private readonly OpcNodeId _tagDataProductionOrder;
        private readonly OpcNodeId _tagDataIndexNumber;
        private readonly MachineContext _machineContext;

        public FinalAssemblyScanJob(MachineContext machineContext)
        {
            _machineContext = machineContext;

            // All four ids sit under the ToMES part of the interface. The trigger is watched
            // through GetReadTagNames, while the three data tags are read on demand in
            // ProcessScan.
            _tagTrigger = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"bScanned\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataDmc = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataProductionOrder = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataIndexNumber = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"ToMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// Nothing is prepared here and force has no effect, because this job reads and writes
        /// single tags rather than a cached complex-node layout.
        /// </summary>
        public void Init(bool force = false)
        {
        }

        /// <summary>
        /// Latest trigger reading, stored by ValueChanged; Run checks its Value, Quality and
        /// Timestamp.
        /// </summary>
        private ObcValue<bool> trigger;
        /// <summary>
        /// Timestamp of the last trigger reading that started a scan. It starts at
        /// DateTime.MinValue, so the first true, good reading with any later timestamp is
        /// processed.
        /// </summary>
        private DateTime lastUsedTriggerDateTime = DateTime.MinValue;

        /// <summary>
        /// Only the trigger is subscribed; the data tags are read directly in ProcessScan after the
        /// trigger has fired.
        /// </summary>
        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return _tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            // Changes for any other tag are ignored; the match compares the string forms of the
            // node ids.
            if (obcValueChange.Tag.ValueAsString == _tagTrigger.ValueAsString) DataManager.TryCastGet(obcValueChange, ref trigger);
        }

        public void Run()
        {
            // A trigger that stays true is handled once, because the timestamp check blocks
            // repeats. The timestamp is stored before ProcessScan, so a failed scan is not retried
            // for the same reading.
            if (!trigger.Value) return;
            if (!trigger.Quality) return;
            if (trigger.Timestamp == lastUsedTriggerDateTime) return;
            lastUsedTriggerDateTime = trigger.Timestamp;
            ProcessScan();
        }


        /// <summary>
        /// Reads and checks the three inputs, saves the scan, and reports the outcome to the PLC.
        /// If the response is still in its cleared state at the end, the finally block writes
        /// "Unknown error".
        /// </summary>
        private void ProcessScan()
        {
            // A new response is built for each scan. Its IsEmpty starts false, and only Clear sets
            // it to true.
            FinalAssemblyScanResponse response = new(_machineContext);
            bool success = false;
            try
            {
                // A failed read or an empty value reports an error and returns before Clear, so
                // the FromMES tags are only reset once all three inputs are present.
                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataDmc, out string? dmc, out string nodeErrorMessage)) { response.SetError($"Could not read DMC value: {nodeErrorMessage}"); return; }
                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataProductionOrder, out string? productionOrder, out nodeErrorMessage)) { response.SetError($"Could not read DMC value: {nodeErrorMessage}"); return; }
                if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagDataIndexNumber, out string? indexNumber, out nodeErrorMessage)) { response.SetError($"Could not read DMC value: {nodeErrorMessage}"); return; }

                // IsNullOrEmpty rejects both a null read result and an empty PLC string.
                if (string.IsNullOrEmpty(dmc)) { response.SetError("No DMC value was set"); return; }
                if (string.IsNullOrEmpty(productionOrder)) { response.SetError("No ProductionOrder value was set"); return; }
                if (string.IsNullOrEmpty(indexNumber)) { response.SetError("No IndexNumber value was set"); return; }

                // Resets the FromMES tags, with bScanProcessed false, before the database work.
                // From here IsEmpty stays true until SetError or SetSuccess runs.
                response.Clear();

                using MesContextManager mesContext = new(_machineContext);
                // The database context declared above is disposed when ProcessScan leaves this
                // block, after SaveChanges has run or an exception has been thrown.
                FinalAssemblyScan finalAssemblyScan = new()
                {
                    DMC = dmc,
                    ProductionOrder = productionOrder,
                    IndexNumber = indexNumber
                };

                // SaveChanges follows CreateOrUpdate directly, and SetSuccess runs only after both
                // return, so a database exception skips the success report.
                FinalAssemblyScanDalManager.CreateOrUpdate(mesContext, finalAssemblyScan);
                mesContext.SaveChanges();

                response.SetSuccess(dmc, productionOrder, indexNumber);
                // success guards the catch block: an exception thrown after SetSuccess is logged,
                // but it does not replace the reported success with an error.
                success = true;

            }
            catch (Exception e)
            {
                Log.Error($"Exception when getting order: {e.Message}", _machineContext);
                if (!success) response.SetError($"Technical error: {e.Message}");
            }
            finally
            {
                // Keeps the PLC from being left with the cleared placeholders and bScanProcessed
                // false.
                if (response.IsEmpty) response.SetError("Unknown error");
            }
        }


        /// <summary>
        /// Writes the scan result to the FromMES tags one tag at a time. IsEmpty tracks whether a
        /// result has been written since the last Clear.
        /// </summary>
        private class FinalAssemblyScanResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagScanProcessed;
            private readonly OpcNodeId _tagAlarmCode;
            private readonly OpcNodeId _tagProductionOrder;
            private readonly OpcNodeId _tagDMC;
            private readonly OpcNodeId _tagIndexNumber;
            private readonly OpcNodeId _tagErrorMessage;

            private readonly MachineContext _machineContext;

            /// <summary>
            /// True only between Clear and the next SetError or SetSuccess; false on a new
            /// instance.
            /// </summary>
            public bool IsEmpty { get; private set; }
            public FinalAssemblyScanResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;
                _tagScanProcessed = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"bScanProcessed\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagAlarmCode = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"iAlarmCode\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagProductionOrder = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagDMC = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagIndexNumber = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorMessage = OpcNodeCache.GetOrCreate("\"dataFinalAssembly\".\"Interface\".\"FromMES\".\"sErrorMessage\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public void Clear()
            {
                IsEmpty = true;
                // bScanProcessed is written false before the placeholder values, so no processed
                // flag is set while the other tags hold placeholders.
                _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, false);
                _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.UnknownError);
                _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
                _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
                _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
                _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Unknown error");
            }

            /// <summary>
            /// Logs the message, blanks the echoed data, and writes the trimmed message; a null
            /// message is stored as "Unknown error".
            /// </summary>
            public void SetError(string errorMessage)
            {
                Log.Error($"FinalAssemblyScanResponse error: {errorMessage}", _machineContext);
                _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.UnknownError);
                _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
                _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
                _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
                _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, errorMessage?.TrimErrorMessage() ?? "Unknown error");
                // Written last in both SetError and SetSuccess, so the alarm code, data and
                // message tags are already written by the time the flag reads true.
                _machineContext.OpcUaManager.WriteTag(_tagScanProcessed, true);
                IsEmpty = false;
            }
            /// <summary>
            /// Echoes the stored values back with AlarmCode.Success and an empty error message; the
            /// third parameter is written to the index number tag.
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
    }
}
