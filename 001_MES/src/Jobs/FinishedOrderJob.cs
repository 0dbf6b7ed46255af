/*
 * Marks an order as finished in the MES database when the PLC raises its report-finished trigger.
 * The order data is read as one complex OPC UA node and the answer is sent through another. Init
 * must run before a trigger is handled, because it loads both node layouts from a per-machine JSON
 * cache file or from OPC and builds the reused FinishedOrderResponse. On a new true trigger,
 * SetOrderAsFinished reads the order number and looks up the order, rejecting orders that are
 * unknown or already finished. It then stores the finish time and the read data as JSON, and sends
 * the response node from its finally block.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using OpcUA.Common;
using Opc.UaFx;
using System.Text.Json.Serialization;

namespace MES.Jobs
{
    class FinishedOrderJob : IJob
    {
        /// <summary>
        /// Node ids are built once in the constructor from the configured namespace index.
        /// </summary>
        public readonly OpcNodeId _tagTrigger;
        private readonly OpcNodeId _tagDataComplex;
        private readonly OpcNodeId _tagResponseComplex;
        /// <summary>
        /// Layouts of the PLC order data and FromMES response structures; they stay null until Init
        /// loads them.
        /// </summary>
        private ComplexNode? _complexData;
        private ComplexNode? _complexResponse;
        /// <summary>
        /// A single response object, reused for every trigger and cleared at the start of each
        /// SetOrderAsFinished call.
        /// </summary>
        private FinishedOrderResponse? _complexResponseWithValues;
        public MachineContext _machineContext;

        public FinishedOrderJob(MachineContext machineContext)
        {
            this._machineContext = machineContext;


            _tagTrigger = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"ToMES\".\"bReportOrderFinished\"", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagDataComplex = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Order\"", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
            _tagResponseComplex = OpcNodeCache.GetOrCreate("\"dataOrderInfo\".\"MES\".\"FinishedOrder\".\"Interface\".\"FromMES\"", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Init(bool force = false)
        {
            // Without force, each layout is loaded only while it is still null. With force, both
            // are reloaded and the response object is rebuilt.
            if (force || _complexData == null)
            {
                string folderPath = MESConfig.Global.CacheFolder;
                // For a machine with Id 3, the cache file is "3_FinishedOrder_ComplexData.json" in
                // the global cache folder, so each machine has its own cached layout.
                string filePath = Path.Combine(folderPath, $"{this._machineContext.Config.Id}_FinishedOrder_ComplexData.json");
                _complexData = ComplexNode.CreateFromFileOrOpc(this._machineContext.OpcUaManager.Client, _tagDataComplex, filePath);
            }

            if (force || _complexResponse == null)
            {
                string folderPath = MESConfig.Global.CacheFolder;
                string filePath = Path.Combine(folderPath, $"{this._machineContext.Config.Id}_FinishedOrder_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(this._machineContext.OpcUaManager.Client, _tagResponseComplex, filePath);
                // The response wrapper is rebuilt whenever the response layout is, so it follows
                // the current layout.
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom<FinishedOrderResponse>(_complexResponse, () => new(this._machineContext));
            }
        }

        /// <summary>
        /// Latest trigger reading, stored by ValueChanged and checked by Run.
        /// </summary>
        private ObcValue<bool> trigger;
        /// <summary>
        /// Timestamp of the last handled trigger reading. ValueChanged also uses it to drop older
        /// notifications.
        /// </summary>
        private DateTime lastUsedTriggerDateTime;

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return _tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            // Drops changes whose timestamp is not later than the last handled trigger, so an
            // older or repeated notification cannot overwrite the stored trigger.
            if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime) return;
            if (obcValueChange.Tag.ValueAsString == _tagTrigger.ValueAsString) DataManager.TryCastGet(obcValueChange, ref trigger);
        }

        public void Run()
        {
            // The timestamp is stored before processing, so each trigger reading is handled once,
            // even when SetOrderAsFinished fails.
            if (!trigger.Value) return;
            if (!trigger.Quality) return;
            if (trigger.Timestamp == lastUsedTriggerDateTime) return;
            lastUsedTriggerDateTime = trigger.Timestamp;
            SetOrderAsFinished();
        }

        private void SetOrderAsFinished()
        {
            FinishedOrderResponse response = this._complexResponseWithValues;

            try
            {
                // Clear resets the response so that IsEmpty is true until an error or a success is
                // recorded. The response node is sent with TryWriteComplexNode in the finally
                // block.
                response.Clear();

                // Reads the whole Order structure using the layout loaded in Init. Read errors are
                // checked before the null result.
                FinishedOrderData? complexData = ComplexNodeWithValues.ReadFromOpc<FinishedOrderData>(this._machineContext.OpcUaManager.Client, _complexData, () => new(_machineContext), out List<string> errors);

                if (errors != null && errors.Count > 0)
                {
                    response.SetError($"Unable to read data from OPC: {string.Join(", ", errors)}");
                    return;
                }

                if (complexData == null)
                {
                    response.SetError("No order data found");
                    return;
                }

                string orderNumber = complexData.OrderNumber;

                if (string.IsNullOrEmpty(orderNumber))
                {
                    response.SetError($"No order number received");
                    return;
                }

                using MesContextManager mesContext = new(_machineContext);

                // An order number that is missing from the database, or that belongs to an order
                // already finished, is reported as an error and the record is left unchanged.
                Order? order = OrderDalManager.GetByOrderNumber(mesContext, orderNumber);

                if (order == null)
                {
                    response.SetError($"Order '{orderNumber}' not found");
                    return;
                }

                if (order.Finished)
                {
                    // The earlier finish time is included in the message; it is blank when
                    // FinishedDateTime is null.
                    response.SetError($"Order '{orderNumber}' has already been marked as finished on {order.FinishedDateTime?.ToMesDateTime()}");
                    return;
                }

                // The finished flag, the UTC time and the PLC data as JSON are set together and
                // saved in a single SaveChanges call before success is reported.
                order.Finished = true;
                order.FinishedDateTime = DateTime.UtcNow;
                order.FinishedDataJson = complexData.ToJson();

                mesContext.SaveChanges();

                response.SetSuccess();
            }
            catch (Exception e)
            {
                Log.Error($"Exception when setting order as finished: {e.Message}", _machineContext);
                // Fills in an error only if none is recorded yet. An exception after SetSuccess
                // leaves the success in place, because IsEmpty is then false.
                if (response.IsEmpty) response.SetError($"Technical error: {e.Message}");
            }
            finally
            {
                if (response.IsEmpty) response.SetError($"Unknown error");
                // The write result is discarded; a failed write is not retried here.
                _machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
            }
        }

        /// <summary>
        /// Typed view of the order data node; only the order number is exposed.
        /// </summary>
        private class FinishedOrderData : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagOrderNumber;
            private readonly MachineContext _machineContext;

            public FinishedOrderData(MachineContext machineContext)
            {
                this._machineContext = machineContext;
                _tagOrderNumber = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""FinishedOrder"".""Order"".""sOrderNumber""", machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            /// <summary>
            /// JsonIgnore keeps this accessor out of System.Text.Json serialization; the value
            /// itself is held in the node values read by GetValueString.
            /// </summary>
            [JsonIgnore]
            public string OrderNumber
            {
                get => GetValueString(_tagOrderNumber);
                set => SetValue(_tagOrderNumber, value);
            }
        }

        /// <summary>
        /// Typed view of the FromMES response node. OrderDataSaved, Error and ErrorCause map to the
        /// bOrderDataSaved, bError and sErrorCause members.
        /// </summary>
        private class FinishedOrderResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagOrderDataSaved;
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;

            private readonly MachineContext _machineContext;

            public bool OrderDataSaved { get => GetValueBool(_tagOrderDataSaved); set => SetValue(_tagOrderDataSaved, value); }

            public bool Error { get => GetValueBool(_tagError); set => SetValue(_tagError, value); }

            public string ErrorCause { get => GetValueString(_tagErrorCause); set => SetValue(_tagErrorCause, value); }

            public FinishedOrderResponse(MachineContext machineContext)
            {
                this._machineContext = machineContext;
                _tagOrderDataSaved = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""FinishedOrder"".""Interface"".""FromMES"".""bOrderDataSaved""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""FinishedOrder"".""Interface"".""FromMES"".""bError""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate(@"""dataOrderInfo"".""MES"".""FinishedOrder"".""Interface"".""FromMES"".""sErrorCause""", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            /// <summary>
            /// Empty means neither outcome flag is set, which is the state Clear leaves.
            /// </summary>
            public bool IsEmpty => !OrderDataSaved && !Error;

            public void Clear()
            {
                Error = false;
                ErrorCause = "";
                OrderDataSaved = false;
            }

            /// <summary>
            /// The message is passed through TrimErrorMessage before it is stored; a null message
            /// becomes "Unknown error".
            /// </summary>
            public void SetError(string errorMessage)
            {
                Log.Error($"FinishedOrderResponse error: {errorMessage}", _machineContext);
                Error = true;
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
                OrderDataSaved = false;
            }

            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";
                OrderDataSaved = true;
            }
        }
    }
}
