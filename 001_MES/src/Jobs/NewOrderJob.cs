/*
 * Loads the oldest unfinished order into the PLC when the PLC signals that a new order is
 * possible. Init loads the layouts of the Order data node and the FromMES response node from
 * per-machine JSON cache files or from OPC. It must run before a trigger is handled, because
 * SendOrder uses the response object built there. On a new true trigger, SendOrder takes the
 * oldest unfinished order, rebuilds its stored DataJson as a complex node and writes it to OPC. It
 * reports the outcome in NewOrderResponse, which is written back in the finally block.
 */
using System.Text.Json.Serialization;
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using OpcUA.Common;
using Opc.UaFx;

namespace MES.Jobs
{
    class NewOrderJob : IJob
    {
        private readonly OpcNodeId tagTrigger;
        public readonly OpcNodeId tagDataComplex;
        private readonly OpcNodeId tagResponseComplex;
        /// <summary>
        /// Null until Init; without force, each layout is loaded only once.
        /// </summary>
        private ComplexNode _complexData;
        private ComplexNode _complexResponse;
        private NewOrderResponse _complexResponseWithValues;
        private MachineContext _machineContext;

        public NewOrderJob(MachineContext machineContext)
        {
            this._machineContext = machineContext;

            tagTrigger = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""NewOrder"".""Interface"".""ToMES"".""bNewOrderPosible""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagDataComplex = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""NewOrder"".""Order""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""NewOrder"".""Interface"".""FromMES""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Init(bool force = false)
        {
            // For a machine with Id 7, the cache files are "7_NewOrder_ComplexData.json" and
            // "7_NewOrder_ComplexResponse.json". With force, both are reloaded and the response
            // object is rebuilt.
            if (force || _complexData == null)
            {
                string folderPath = MESConfig.Global.CacheFolder;
                string filePath = Path.Combine(folderPath, $"{this._machineContext.Config.Id}_NewOrder_ComplexData.json");
                _complexData = ComplexNode.CreateFromFileOrOpc(this._machineContext.OpcUaManager.Client, tagDataComplex, filePath);
            }

            if (force || _complexResponse == null)
            {
                string folderPath = MESConfig.Global.CacheFolder;
                string filePath = Path.Combine(folderPath, $"{this._machineContext.Config.Id}_NewOrder_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(this._machineContext.OpcUaManager.Client, tagResponseComplex, filePath);
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom<NewOrderResponse>(_complexResponse, () => new(this._machineContext));
            }
        }

        private ObcValue<bool> trigger;
        private DateTime lastUsedTriggerDateTime;

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            // Changes that are not newer than the last handled trigger are dropped before the tag
            // match.
            if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime) return;
            if (obcValueChange.Tag.ValueAsString == tagTrigger.ValueAsString) DataManager.TryCastGet(obcValueChange, ref trigger);
        }

        public void Run()
        {
            if (!trigger.Value) return;
            if (!trigger.Quality) return;
            // The timestamp is stored before SendOrder, so one trigger reading sends at most one
            // order, even when sending fails.
            if (trigger.Timestamp == lastUsedTriggerDateTime) return;
            lastUsedTriggerDateTime = trigger.Timestamp;
            SendOrder();
        }

        private void SendOrder()
        {
            NewOrderResponse response = this._complexResponseWithValues;

            try
            {
                // Clear makes IsEmpty true; the response values are sent with TryWriteComplexNode
                // in the finally block.
                response.Clear();

                using MesContextManager mesContext = new(_machineContext);

                // No field of the order is changed here, and SaveChanges is not called.
                Order? order = OrderDalManager.GetOldestUnfinished(mesContext);

                if (order == null)
                {
                    response.SetError($"No unfinished order exists");
                    return;
                }

                // The order's stored DataJson is rebuilt into a complex node and written as it is;
                // _complexData is not used for this.
                ComplexNodeWithValues complexData = ComplexNodeWithValues.CreateFromJson(order.DataJson, null);

                // Success is judged from the errors list that this call fills.
                _machineContext.OpcUaManager.TryWriteComplexNode(complexData, out List<string> errors);

                if (errors != null && errors.Count > 0)
                {
                    response.SetError($"Unable to write data to OPC: {string.Join(", ", errors)}");
                    return;
                }

                response.SetSuccess();
            }
            catch (Exception e)
            {
                Log.Error($"Exception when getting order: {e.Message}", _machineContext);
                // Records an error only if no outcome was set yet, so a success already recorded
                // is kept.
                if (response.IsEmpty) response.SetError($"Technical error: {e.Message}");
            }
            finally
            {
                if (response.IsEmpty) response.SetError("Unknown error");
                // The response goes out after the order data write attempt, so bNewOrderLoaded is
                // only reported after the order values were sent.
                _machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
            }
        }

        private class NewOrderTrigger
        {
            /// <summary>
            /// JsonPropertyName maps the PLC member name bNewOrderPosible to NewOrderPossible in
            /// System.Text.Json serialization.
            /// </summary>
            [JsonPropertyName("bNewOrderPosible")]
            public bool NewOrderPossible { get; set; }
        }

        /// <summary>
        /// Typed view of the FromMES response node, with bNewOrderLoaded as the success flag next
        /// to bError and sErrorCause.
        /// </summary>
        private class NewOrderResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagNewOrderLoaded;
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;

            private readonly MachineContext _machineContext;

            public bool NewOrderLoaded { get => GetValueBool(_tagNewOrderLoaded); set => SetValue(_tagNewOrderLoaded, value); }

            public bool Error { get => GetValueBool(_tagError); set => SetValue(_tagError, value); }

            public string ErrorCause { get => GetValueString(_tagErrorCause); set => SetValue(_tagErrorCause, value); }

            /// <summary>
            /// True after Clear and before SetError or SetSuccess.
            /// </summary>
            public bool IsEmpty => !NewOrderLoaded && !Error;

            public NewOrderResponse(MachineContext machineContext)
            {
                this._machineContext = machineContext;
                _tagNewOrderLoaded = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""NewOrder"".""Interface"".""FromMES"".""bNewOrderLoaded""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""NewOrder"".""Interface"".""FromMES"".""bError""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""NewOrder"".""Interface"".""FromMES"".""sErrorCause""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public void Clear()
            {
                Error = false;
                ErrorCause = "";
                NewOrderLoaded = false;
            }

            public void SetError(string errorMessage)
            {
                // Logged at trace level. The message is passed through TrimErrorMessage, and a
                // null message is stored as "Unknown error".
                Log.Trace($"NewOrderResponse error: {errorMessage}", _machineContext);
                Error = true;
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
                NewOrderLoaded = false;
            }

            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";
                NewOrderLoaded = true;
            }
        }
    }
}
