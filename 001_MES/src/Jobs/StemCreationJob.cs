/*
 * Handles stem creation requests from a PLC over OPC UA. Only the trigger tag is subscribed:
 * ValueChanged caches its latest sample, and Run acts once per trigger timestamp when that sample
 * is true and of good quality. StemCreate then reads the DMC, production order and index number
 * tags on demand and validates them. It rejects a DMC already stored as a stem, and otherwise
 * creates and saves a new stem. StemCreationResponse reports each outcome by writing individual
 * FromMES tags straight away, writing the processed flag last.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Jobs
{
    internal class StemCreationJob : IJob
    {
        private readonly OpcNodeId _tagTrigger;

        private readonly OpcNodeId _tagDataDmc;
        private readonly OpcNodeId _tagDataProductionOrder;
        private readonly OpcNodeId _tagDataIndexNumber;

        private readonly MachineContext _machineContext;
        /// <summary>
        /// Latest trigger sample, written by ValueChanged and read by Run.
        /// </summary>
        private ObcValue<bool> trigger;
        /// <summary>
        /// new DateTime() equals DateTime.MinValue, so the first true, good-quality sample is acted
        /// on unless its timestamp is also MinValue.
        /// </summary>
        private DateTime lastUsedTriggerDateTime = new DateTime();

        public StemCreationJob(MachineContext machineContext)
        {
            _machineContext = machineContext;

            // Node ids are resolved once from fixed ToMES paths in the configured namespace and
            // reused for every request.
            _tagTrigger = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"bStemCreate\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataDmc = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataProductionOrder = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataIndexNumber = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"ToMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// No setup is needed, because the response writes individual tags rather than a loaded
        /// structure.
        /// </summary>
        public void Init(bool force = false)
        {
        }

        /// <summary>
        /// Only the trigger is subscribed; the data tags are read when a request is processed, so
        /// they reflect the values present at that moment.
        /// </summary>
        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return _tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            // Node ids are compared by their string form, and changes on any other tag are
            // ignored.
            if (obcValueChange.Tag.ValueAsString == _tagTrigger.ValueAsString)
            {
                _ = DataManager.TryCastGet<bool>(obcValueChange, ref trigger);
            }
        }

        public void Run()
        {
            if (!trigger.Value) return;
            if (!trigger.Quality) return;
            // A trigger that stays true without a new timestamp is the same request, so it must
            // not create a second stem.
            if (trigger.Timestamp == lastUsedTriggerDateTime) return;
            // The timestamp is recorded before StemCreate runs, so a request that fails is not
            // retried until the PLC sends a new sample.
            lastUsedTriggerDateTime = trigger.Timestamp;

            StemCreate();
        }

        private void StemCreate()
        {
            // A fresh response starts with IsEmpty false, so the fallback in finally can only fire
            // after Clear has run.
            StemCreationResponse response = new(_machineContext);
            // Set only after success is reported, so an exception raised later, for example while
            // disposing db, cannot overwrite the success with an error.
            bool resultOk = false;
            try
            {
                using (MesContextManager db = new(_machineContext))
                {
                    // Get Input from Tag
                    if (!_machineContext.OpcUaManager.TryReadNodeValue<string>(_tagDataDmc, out string? dmc, out string? dmcError))
                    {
                        // Returning inside the using still disposes db, and the finally block then
                        // sees a non-empty response.
                        response.SetError("Could not read DMC value: " + dmcError);
                        return;
                    }

                    if (!_machineContext.OpcUaManager.TryReadNodeValue<string>(_tagDataProductionOrder, out string? productionOrder, out string? productionOrderError))
                    {
                        response.SetError("Could not read DMC value: " + productionOrderError);
                        return;
                    }

                    if (!_machineContext.OpcUaManager.TryReadNodeValue<string>(_tagDataIndexNumber, out string? indexNumber, out string? indexNumberError))
                    {
                        response.SetError("Could not read DMC value: " + indexNumberError);
                        return;
                    }

                    // Validate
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

                    // Clear runs only once all three inputs are present. It drops the processed
                    // flag, writes placeholders and marks the response empty until an outcome is
                    // set.
                    response.Clear();

                    // Check duplicate DMC
                    Stem? stemExisting = StemDalManager.GetByDMC(db, dmc);
                    // A DMC that is already stored is reported with the duplicate alarm and the
                    // inputs echoed back, and nothing is saved.
                    if (stemExisting != null)
                    {
                        response.SetExistingDmcError(dmc, productionOrder, indexNumber);
                        return;
                    }

                    // Create Stem and save it
                    Stem stem = new()
                    {
                        DMC = dmc,
                        ProductionOrder = productionOrder,
                        IndexNumber = indexNumber,
                    };
                    // The stem is added and saved before success is written, so the PLC sees
                    // success only for a stem that SaveChanges accepted.
                    StemDalManager.Create(db, stem);
                    _ = db.SaveChanges();

                    response.SetSuccess(dmc, productionOrder, indexNumber);
                    resultOk = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception when getting order: " + ex.Message, _machineContext);
                // Without the flag, an exception after SetSuccess would replace a real success
                // with a technical error.
                if (!resultOk)
                {
                    response.SetError("Technical error: " + ex.Message);
                }
            }
            finally
            {
                // Reached only when Clear ran and neither a Set call nor the catch wrote an
                // outcome, so the PLC is never left waiting without a processed flag.
                if (response.IsEmpty)
                {
                    response.SetError("Unknown error");
                }
            }
        }

        /// <summary>
        /// Writes each FromMES tag through WriteTag as soon as a method runs, rather than buffering
        /// values. IsEmpty records whether an outcome has been written since the last Clear.
        /// </summary>
        private class StemCreationResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagStemProcessed;
            private readonly OpcNodeId _tagAlarmCode;
            private readonly OpcNodeId _tagDMC;
            private readonly OpcNodeId _tagProductionOrder;
            private readonly OpcNodeId _tagIndexNumber;
            private readonly OpcNodeId _tagErrorMessage;
            private readonly MachineContext _machineContext;

            public bool IsEmpty { get; private set; }

            public StemCreationResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;

                _tagStemProcessed = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"bStemProcessed\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagAlarmCode = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"iAlarmCode\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagDMC = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagProductionOrder = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sProductionOrder\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagIndexNumber = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorMessage = OpcNodeCache.GetOrCreate("\"dataStemCreationMES\".\"Interface\".\"FromMES\".\"sErrorMessage\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public void Clear()
            {
                // The processed flag is written false first, so the PLC stops treating the old
                // reply as current before the fields are reset.
                IsEmpty = true;

                _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, false);
                _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.UnknownError);
                _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
                _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
                _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
                _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Unknown error");
            }

            /// <summary>
            /// Every outcome writes the processed flag last, after the alarm code, echoed data and
            /// message, so the PLC reads a complete reply once it sees the flag.
            /// </summary>
            public void SetError(string errorMessage)
            {
                Log.Error("StemCreationResponse error: " + errorMessage, _machineContext);
                _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.UnknownError);
                _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, "");
                _machineContext.OpcUaManager.WriteTag(_tagDMC, "");
                _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, "");
                // The message passes through TrimErrorMessage, and a null message becomes "Unknown
                // error".
                _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, errorMessage?.TrimErrorMessage() ?? "Unknown error");
                _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, true);
                IsEmpty = false;
            }

            public void SetExistingDmcError(string dmc, string productionOrder, string stemIndexNumber)
            {
                Log.Error("StemCreationResponse error: DMC already exists.", _machineContext);
                // Unlike SetError, the inputs are echoed back so the PLC can see which stem was
                // rejected.
                _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.DuplicateDMC);
                _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, productionOrder);
                _machineContext.OpcUaManager.WriteTag(_tagDMC, dmc);
                _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, stemIndexNumber);
                _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "Duplicate DMC");
                _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, true);
                IsEmpty = false;
            }

            public void SetSuccess(string dmc, string productionOrder, string stemIndexNumber)
            {
                // Success writes an empty error message and echoes the saved values.
                _machineContext.OpcUaManager.WriteTag(_tagAlarmCode, (short)AlarmCode.Success);
                _machineContext.OpcUaManager.WriteTag(_tagProductionOrder, productionOrder);
                _machineContext.OpcUaManager.WriteTag(_tagDMC, dmc);
                _machineContext.OpcUaManager.WriteTag(_tagIndexNumber, stemIndexNumber);
                _machineContext.OpcUaManager.WriteTag(_tagErrorMessage, "");
                _machineContext.OpcUaManager.WriteTag(_tagStemProcessed, true);
                IsEmpty = false;
            }
        }
    }
}
