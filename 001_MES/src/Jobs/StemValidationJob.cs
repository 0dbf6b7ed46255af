/*
 * Answers stem validation requests from a PLC: on each new trigger sample it reads a DMC tag,
 * looks the stem up and returns its index number or an error. The reply is built in a
 * StemValidationResponse that Init creates from the FromMES structure via CreateFromFileOrOpc.
 * Property setters only change its in-memory values, which reach the PLC in a single
 * TryWriteComplexNode call in the finally block. Init therefore has to run before Run, since
 * StemValidate uses that response object.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using Opc.UaFx;
using OpcUA.Common;

namespace MES.Jobs
{
    internal class StemValidationJob : IJob
    {
        private readonly OpcNodeId _tagTrigger;

        private readonly OpcNodeId _tagTriggerDataDmc;

        /// <summary>
        /// Node id of the whole FromMES structure, which Init uses to build the response layout.
        /// </summary>
        private readonly OpcNodeId tagResponseComplex;
        private ComplexNode _complexResponse;
        /// <summary>
        /// One response instance is reused for every request, so its values persist from one call
        /// to the next until Clear resets them.
        /// </summary>
        private StemValidationResponse _complexResponseWithValues;


        private readonly MachineContext _machineContext;
        private ObcValue<bool> trigger;
        private DateTime lastUsedTriggerDateTime = new DateTime();

        public StemValidationJob(MachineContext machineContext)
        {
            _machineContext = machineContext;

            _tagTrigger = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"ToMES\".\"bRequestStemValidation\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagTriggerDataDmc = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"ToMES\".\"sDMC\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Init(bool force = false)
        {
            // The structure is rebuilt only on the first call or when forced; otherwise the
            // existing response is kept.
            if (force || _complexResponse is null)
            {
                string folder = MESConfig.Global.CacheFolder;
                // For a machine with Id "M1" this gives "M1_StemValidation_ComplexResponse.json"
                // inside CacheFolder.
                string filename = Path.Combine(folder, $"{_machineContext.Config.Id}_StemValidation_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, filename);
                // The factory lambda gives CreateFrom a StemValidationResponse, so the typed
                // properties sit on the loaded structure.
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom(_complexResponse, () => new StemValidationResponse(_machineContext));

            }
        }

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return _tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            if (obcValueChange.Tag.ValueAsString == _tagTrigger.ValueAsString)
            {
                _ = DataManager.TryCastGet<bool>(obcValueChange, ref trigger);
            }
        }

        public void Run()
        {
            if (!trigger.Value) return;
            if (!trigger.Quality) return;
            // As in stem creation, a trigger held true with an unchanged timestamp is answered
            // only once.
            if (trigger.Timestamp == lastUsedTriggerDateTime) return;
            lastUsedTriggerDateTime = trigger.Timestamp;

            StemValidate();
        }

        private void StemValidate()
        {
            // The response is the shared instance, so Clear at the start of the try wipes the
            // previous answer before a new one is built.
            StemValidationResponse response = _complexResponseWithValues;
            try
            {
                // Clear sets both flags false, which makes IsEmpty true until an outcome is set.
                response.Clear();

                using (MesContextManager db = new(_machineContext))
                {
                    if (!_machineContext.OpcUaManager.TryReadNodeValue(_tagTriggerDataDmc, out string? dmc, out string? dmcError))
                    {
                        response.SetError("Could not read DMC value: " + dmcError);
                        return;
                    }

                    // Validate
                    if (string.IsNullOrEmpty(dmc))
                    {
                        response.SetError("No DMC value was set");
                        return;
                    }

                    Stem? stem = StemDalManager.GetByDMC(db, dmc);
                    if (stem == null)
                    {
                        // A DMC with no stored stem is an error, not an empty success.
                        response.SetError("No STEM found for DMC '" + dmc + "'");
                        return;
                    }
                    // A stem without an index number is also rejected, so SetSuccess always
                    // receives a non-empty value.
                    if (string.IsNullOrEmpty(stem.IndexNumber))
                    {
                        response.SetError("Stem found for " + dmc + ", but contains no IndexNumber.");
                        return;
                    }
                    response.SetSuccess(stem.IndexNumber);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception when getting order: " + ex.Message, _machineContext);
                // IsEmpty is true only while neither flag is set, so an outcome already set before
                // the exception is kept.
                if (response.IsEmpty)
                {
                    response.SetError("Technical error: " + ex.Message);
                }
            }
            finally
            {
                // All values are written in one call here, whatever path was taken. The result of
                // TryWriteComplexNode is discarded.
                if (response.IsEmpty)
                {
                    response.SetError("Unknown error");
                }
                _ = _machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
            }
        }

        /// <summary>
        /// The properties read and write values held by the base structure, keyed by node id.
        /// Nothing reaches the PLC until the whole structure is written.
        /// </summary>
        private class StemValidationResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagStemValidationDone;
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;
            private readonly OpcNodeId _tagStemIndexNumber;
            private readonly MachineContext _machineContext;

            public bool StemValidationDone { get => GetValueBool(_tagStemValidationDone); set => SetValue(_tagStemValidationDone, value); }
            public bool Error { get => GetValueBool(_tagError); set => SetValue(_tagError, value); }
            public string ErrorCause { get => GetValueString(_tagErrorCause); set => SetValue(_tagErrorCause, value); }
            public string StemIndexNumber { get => GetValueString(_tagStemIndexNumber); set => SetValue(_tagStemIndexNumber, value); }

            /// <summary>
            /// Derived from the flags: after Clear both are false, so IsEmpty is true; after
            /// SetError the error flag is true, so it is false.
            /// </summary>
            public bool IsEmpty { get { return !StemValidationDone && !Error; } }

            public StemValidationResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;

                _tagStemValidationDone = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"bStemValidationDone\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"bError\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"sErrorCause\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagStemIndexNumber = OpcNodeCache.GetOrCreate("\"dataStemValidationMES\".\"Interface\".\"FromMES\".\"sStemIndexNumber\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public void Clear()
            {
                Error = false;
                ErrorCause = "";
                StemValidationDone = false;
                StemIndexNumber = "";
            }

            /// <summary>
            /// An error leaves the done flag false and clears the index number, so the PLC cannot
            /// read a stale success.
            /// </summary>
            public void SetError(string errorMessage)
            {
                Log.Error("StemValidationResponse error: " + errorMessage, _machineContext);
                Error = true;
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unkonwn error";
                StemValidationDone = false;
                StemIndexNumber = "";
            }

            /// <summary>
            /// Success clears the error fields and sets the done flag together with the index
            /// number.
            /// </summary>
            public void SetSuccess(string stemIndexNumber)
            {
                Error = false;
                ErrorCause = "";
                StemValidationDone = true;
                StemIndexNumber = stemIndexNumber;
            }
        }
    }
}
