/*
 * Watches one PLC trigger tag over OPC UA and records a finished pallet outfeed in the database.
 * ValueChanged keeps the newest trigger sample, and Run handles it once, when it is true, has good
 * quality and carries a new timestamp. FinishPalletOutfeed then reads the whole ToMES structure in
 * a single call, validates the pallet ID and saves a PalletOutfeed row. It always writes a
 * stored/error result to FromMES. Init must run first, since both the data layout and the response
 * wrapper are used with null-forgiving operators.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using Opc.UaFx;
using OpcUA.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MES.Models.DAL;

namespace MES.Jobs
{
    internal class PalletOutfeedJob : IJob
    {
        #region ######################### Opc Tags #########################
        //dataOufeedPalletMes.Interface.ToMES.bPalletInfoAvailable = Trigger
        private readonly OpcNodeId tagTrigger;

        //dataOufeedPalletMes.Interface.ToMES = DataComplex
        private readonly OpcNodeId tagTriggerDataComplex;

        //dataOufeedPalletMes.Interface.FromMES = Response
        private readonly OpcNodeId tagResponseComplex;

        /// <summary>
        /// Layout of the ToMES structure. The paths show that it contains the trigger member as
        /// well as the four data members. It stays null until Init.
        /// </summary>
        ComplexNode? _complexData;
        /// <summary>
        /// Typed view of the four ToMES data members. FinishPalletOutfeed gets a fresh instance
        /// from ReadFromOpc on each trigger.
        /// </summary>
        private class PalletOutfeedData : ComplexNodeWithValues
        {
            //dataOufeedPalletMes.Interface.ToMES.sPalletID
            private readonly OpcNodeId _tagPalletID;
            public string PalletID { get => this.GetValueString(_tagPalletID); set => this.SetValue(_tagPalletID, value); }

            //dataOufeedPalletMes.Interface.ToMES.iQuantityWeldedValves
            private readonly OpcNodeId _tagQuantityWeldedValves;
            /// <summary>
            /// Read as Int16, so the quantity range is -32768 to 32767.
            /// </summary>
            public short QuantityWeldedValves { get => this.GetValueInt16(_tagQuantityWeldedValves); set => this.SetValue(_tagQuantityWeldedValves, value); }

            //dataOufeedPalletMes.Interface.ToMES.sVariantName
            private readonly OpcNodeId _tagVariantName;
            public string VariantName { get => this.GetValueString(_tagVariantName); set => this.SetValue(_tagVariantName, value); }

            //dataOufeedPalletMes.Interface.ToMES.sOrderNumber
            private readonly OpcNodeId _tagOrderNumber;
            public string OrderNumber { get => this.GetValueString(_tagOrderNumber); set => this.SetValue(_tagOrderNumber, value); }

            private readonly MachineContext _machineContext;

            public PalletOutfeedData(MachineContext machineContext)
            {
                _machineContext = machineContext;
                _tagPalletID = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""ToMES"".""sPalletID""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagQuantityWeldedValves = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""ToMES"".""iQuantityWeldedValves""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagVariantName = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""ToMES"".""sVariantName""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagOrderNumber = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""ToMES"".""sOrderNumber""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }
        }

        /// <summary>
        /// Layout of the FromMES structure, built in Init.
        /// </summary>
        ComplexNode? _complexResponse;
        /// <summary>
        /// Single response wrapper through which each outcome is written to the PLC.
        /// </summary>
        PalletOutfeedResponse? _complexResponseWithValues;
        /// <summary>
        /// Maps the three FromMES members to properties backed by the node ids resolved in the
        /// constructor.
        /// </summary>
        private class PalletOutfeedResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagPalletInfoStored;
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;
            private readonly MachineContext _machineContext;

            public bool PalletInfoStored { get => this.GetValueBool(_tagPalletInfoStored); set => this.SetValue(_tagPalletInfoStored, value); }
            public bool Error { get => this.GetValueBool(_tagError); set => this.SetValue(_tagError, value); }
            public string ErrorCause { get => this.GetValueString(_tagErrorCause); set => this.SetValue(_tagErrorCause, value); }
            /// <summary>
            /// True only between Clear and the first outcome. FinishPalletOutfeed relies on it to
            /// avoid sending an empty response.
            /// </summary>
            public bool IsEmpty => !PalletInfoStored && !Error;

            public PalletOutfeedResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;
                _tagPalletInfoStored = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\".\"bPalletInfoStored\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\".\"bError\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataOufeedPalletMes\".\"Interface\".\"FromMES\".\"sErrorCause\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            public void Clear()
            {
                Error = false;
                ErrorCause = "";
                PalletInfoStored = false;
            }

            /// <summary>
            /// A null message becomes "Unknown error". PalletInfoStored is cleared so that the two
            /// flags never both read true.
            /// </summary>
            public void SetError(string errorMessage)
            {
                Log.Error($"PalletOutfeedResponse error: " + errorMessage, _machineContext);
                Error = true;
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
                PalletInfoStored = false;
            }
            /// <summary>
            /// Marks the pallet as stored and clears any error text left in the structure.
            /// </summary>
            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";
                PalletInfoStored = true;
            }
        }
        #endregion

        private readonly MachineContext _machineContext;
        /// <summary>
        /// Latest trigger value, quality and timestamp, set by ValueChanged and consumed by Run.
        /// </summary>
        ObcValue<bool> trigger;
        /// <summary>
        /// Timestamp of the last handled trigger. MinValue lets the first change through.
        /// </summary>
        private DateTime lastUsedTriggerDateTime = DateTime.MinValue;

        public PalletOutfeedJob(MachineContext machineContext)
        {
            _machineContext = machineContext;
            tagTrigger = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""ToMES"".""bPalletInfoAvailable""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            // The whole ToMES node, not a single member, so the data can be read as one structure.
            tagTriggerDataComplex = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""ToMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataOufeedPalletMes"".""Interface"".""FromMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// The two layouts load independently: a missing one is built alone, and force rebuilds
        /// both. For machine id "M1" the cache files are "M1_PalletOutfeed_ComplexData.json" and
        /// "M1_PalletOutfeed_ComplexResponse.json".
        /// </summary>
        public void Init(bool force = false)
        {
            if (force || _complexData == null)
            {
                var cacheFolder = MESConfig.Global.CacheFolder;
                var cacheFile = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_PalletOutfeed_ComplexData.json");
                _complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagTriggerDataComplex, cacheFile);
            }

            if (force || _complexResponse == null)
            {
                var cacheFolder = MESConfig.Global.CacheFolder;
                var cacheFile = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_PalletOutfeed_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFile);
                // The factory binds each created PalletOutfeedResponse to this machine's node ids
                // and logger context.
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom<PalletOutfeedResponse>(_complexResponse, () => new PalletOutfeedResponse(_machineContext));
            }
        }

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            // Only the trigger is subscribed. The data members are read once the trigger fires.
            yield return tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            // Skip value changes that happend before the last execution
            if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime)
            {
                // Drops samples stamped at or before the handled trigger, so an older sample
                // cannot re-arm Run.
                return;
            }

            // Compares node ids by their string form. Samples from other tags are ignored.
            if (obcValueChange.Tag.ValueAsString == tagTrigger.ValueAsString)
            {
                DataManager.TryCastGet<bool>(obcValueChange, ref trigger);
            }
        }

        public void Run()
        {
            // Each of the three guards must pass. A true value with bad quality is skipped, as is
            // a true value whose timestamp was already handled.
            if (!trigger.Value)
                return;

            if (!trigger.Quality)
                return;

            //function should only be called if trigger is updated (new trigger)
            if (trigger.Timestamp == lastUsedTriggerDateTime)
                return;

            // Stored before processing, so a failed attempt is not retried for the same trigger.
            lastUsedTriggerDateTime = trigger.Timestamp;

            FinishPalletOutfeed();
        }

        private void FinishPalletOutfeed()
        {
            // Requires Init to have built the response wrapper.
            var response = _complexResponseWithValues!;
            try
            {
                // Starting from a cleared response makes IsEmpty reflect only this run.
                response.Clear();

                // Reads every ToMES data member in one call into a new PalletOutfeedData. Members
                // that fail to read are reported in nodeErrors.
                var data = ComplexNodeWithValues.ReadFromOpc(_machineContext.OpcUaManager.Client, _complexData!, () => new PalletOutfeedData(_machineContext), out var nodeErrors);
                // A null list counts as no errors. With two failures, the cause reads "Unable to
                // read data from OPC: " followed by both entries joined by ", ".
                if (nodeErrors!=null && nodeErrors.Count > 0)
                {
                    response.SetError("Unable to read data from OPC: " + string.Join(", ", nodeErrors));
                    return;
                }

                // Only the pallet ID is checked. An empty order number or variant name is stored
                // as read.
                if (string.IsNullOrEmpty(data.PalletID))
                {
                    response.SetError("No Pallet ID was set");
                    return;
                }

                var newPalletOutfeed = new PalletOutfeed
                {
                    OrderNumber = data.OrderNumber,
                    PalletID = data.PalletID,
                    QuantityWeldedValves = data.QuantityWeldedValves,
                    VariantName = data.VariantName,
                };

                // The database context is opened only after validation, so rejected pallets never
                // create one.
                using var db = new MesContextManager(_machineContext);
                PalletOutFeedDalManager.Create(db, newPalletOutfeed);
                db.SaveChanges();

                // Reached only after SaveChanges succeeds.
                response.SetSuccess();
            }
            catch (Exception ex)
            {
                Log.Error("Exception when saving Finished pallet Outfeed: " + ex.Message, _machineContext);
                // Keeps any error already set in this run and uses the exception text only for an
                // empty response.
                if (response.IsEmpty)
                    response.SetError("Technical error: " + ex.Message);
            }
            finally 
            { 
                // Covers any path that left the response empty, so the PLC always gets a definite
                // answer.
                if (response.IsEmpty)
                    response.SetError("Unknown error");

                // Written on every path. The write outcome is ignored.
                _machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
            }

        }
    }
}
