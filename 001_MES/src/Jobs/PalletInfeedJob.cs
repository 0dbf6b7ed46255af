/*
 * Watches one PLC trigger tag over OPC UA and records a pallet infeed in the database.
 * ValueChanged stores the newest trigger sample, and Run acts on it only when the sample is true,
 * has good quality and carries a timestamp not yet handled. The pallet ID and unloaded-part count
 * are then read, saved as a PalletInfeed row, and a stored/error result is written back to the
 * FromMES structure. Init must have run before the first trigger, because the response wrapper it
 * builds is dereferenced without a null check.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using Microsoft.Extensions.Configuration;
using Opc.UaFx;
using OpcUA.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace MES.Jobs
{
    internal class PalletInfeedJob : IJob
    {
        #region ######################### Opc Tags #########################
        //dataInfeedPalletMes.Interface.ToMES.bPalletInfoAvailable = Trigger
        private readonly OpcNodeId tagTrigger;

        //dataInfeedPalletMes.Interface.ToMES.sPalletID
        private readonly OpcNodeId tagDataPalletId;

        //dataInfeedPalletMes.Interface.ToMES.iAmountOfUnloadedParts
        private readonly OpcNodeId tagDataAmountOfUnloadedParts;

        //dataInfeedPalletMes.Interface.FromMES = Response
        private readonly OpcNodeId tagResponseComplex;

        /// <summary>
        /// Layout of the FromMES structure. It stays null until Init builds it from the per-machine
        /// cache file or from the server.
        /// </summary>
        ComplexNode? _complexResponse;
        /// <summary>
        /// Typed view over _complexResponse. Every outcome of FinishPalletInfeed, whether success
        /// or error, is written through this one instance.
        /// </summary>
        PalletInfeedResponse? _complexResponseWithValues;
        /// <summary>
        /// Exposes the three FromMES members as properties whose getters and setters read and write
        /// values keyed by the node ids below.
        /// </summary>
        private class PalletInfeedResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagPalletInfoStored;
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;
            private readonly MachineContext _machineContext;

            public bool PalletInfoStored { get => this.GetValueBool(_tagPalletInfoStored); set => this.SetValue(_tagPalletInfoStored, value); }
            public bool Error { get => this.GetValueBool(_tagError); set => this.SetValue(_tagError, value); }
            public string ErrorCause { get => this.GetValueString(_tagErrorCause); set => this.SetValue(_tagErrorCause, value); }
            /// <summary>
            /// True only while neither flag is set, meaning after Clear and before any outcome.
            /// FinishPalletInfeed uses it so that exactly one outcome is always sent.
            /// </summary>
            public bool IsEmpty => !PalletInfoStored && !Error;

            public PalletInfeedResponse(MachineContext machineContext)
            {
                _machineContext = machineContext;
                _tagPalletInfoStored = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\".\"bPalletInfoStored\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\".\"bError\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate("\"dataInfeedPalletMes\".\"Interface\".\"FromMES\".\"sErrorCause\"", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            }

            /// <summary>
            /// Resets all three members so that a previous trigger's outcome is not written again.
            /// </summary>
            public void Clear()
            {
                Error = false;
                ErrorCause = "";
                PalletInfoStored = false;
            }

            /// <summary>
            /// A null message becomes "Unknown error". Clearing PalletInfoStored keeps the two
            /// flags mutually exclusive.
            /// </summary>
            public void SetError(string errorMessage)
            {
                Log.Error($"PalletInfeedResponse error: " + errorMessage, _machineContext);
                Error = true;
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
                PalletInfoStored = false;
            }
            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";
                PalletInfoStored = true;
            }
        }
        #endregion

        private readonly MachineContext _machineContext;
        ObcValue<bool> trigger;
        /// <summary>
        /// Timestamp of the last trigger handled. It starts at MinValue so that the first real
        /// change passes the filter in ValueChanged.
        /// </summary>
        private DateTime lastUsedTriggerDateTime = DateTime.MinValue;

        public PalletInfeedJob(MachineContext machineContext)
        {
            _machineContext = machineContext;
            // Each node id is resolved through OpcNodeCache from the quoted path plus the
            // namespace index in this machine's connection config.
            tagTrigger = OpcNodeCache.GetOrCreate(@"""dataInfeedPalletMes"".""Interface"".""ToMES"".""bPalletInfoAvailable""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagDataPalletId = OpcNodeCache.GetOrCreate(@"""dataInfeedPalletMes"".""Interface"".""ToMES"".""sPalletID""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagDataAmountOfUnloadedParts = OpcNodeCache.GetOrCreate(@"""dataInfeedPalletMes"".""Interface"".""ToMES"".""iAmountOfUnloadedParts""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataInfeedPalletMes"".""Interface"".""FromMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// Rebuilds the response layout only when it is missing or force is set. For machine id
        /// "M1" the cache file is "M1_PalletInfeed_ComplexResponse.json" inside the global cache
        /// folder.
        /// </summary>
        public void Init(bool force = false)
        {
            if (force || _complexResponse == null)
            {
                var cacheFolder = MESConfig.Global.CacheFolder;
                var cacheFile = Path.Combine(cacheFolder, $"{_machineContext.Config.Id}_PalletInfeed_ComplexResponse.json");
                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, cacheFile);
                // The factory gives CreateFrom a PalletInfeedResponse bound to this machine's node
                // ids and logger context.
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom<PalletInfeedResponse>(_complexResponse, () => new PalletInfeedResponse(_machineContext));
            }
        }

        /// <summary>
        /// Only the trigger is subscribed. The pallet ID and count are read on demand when a
        /// trigger is handled.
        /// </summary>
        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return tagTrigger;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            // Skip value changes that happend before the last execution
            if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime)
            {
                // Changes stamped at or before the handled trigger are stale and must not
                // overwrite trigger.
                return;
            }

            // Node ids are compared by their string form. Changes for any other tag are ignored.
            if (obcValueChange.Tag.ValueAsString == tagTrigger.ValueAsString)
            {
                DataManager.TryCastGet<bool>(obcValueChange, ref trigger);
            }
        }

        public void Run()
        {
            // A false trigger means the PLC has no pallet data pending.
            if (!trigger.Value)
                return;

            if (!trigger.Quality)
                return;

            //function should only be called if trigger is updated (new trigger)
            if (trigger.Timestamp == lastUsedTriggerDateTime)
                return;

            // The timestamp is recorded before processing, so a trigger that fails is still
            // handled only once.
            lastUsedTriggerDateTime = trigger.Timestamp;

            FinishPalletInfeed();
        }

        private void FinishPalletInfeed()
        {
            // The null-forgiving operator relies on Init having created the wrapper.
            var response = _complexResponseWithValues!;
            try
            {
                // Clearing first makes the IsEmpty checks below reflect only this run.
                response.Clear();

                using var db = new MesContextManager(_machineContext);
                // On a failed read, the error text from OpcUaManager becomes the error cause and
                // nothing is saved.
                if (!_machineContext.OpcUaManager.TryReadNodeValue<string>(tagDataPalletId, out string? palletId, out string? error))
                {
                    response.SetError(error);
                    return;
                }
                if (!_machineContext.OpcUaManager.TryReadNodeValue<short>(tagDataAmountOfUnloadedParts, out short amountOfUnloadedParts, out error))
                {
                    response.SetError(error);
                    return;
                }

                // Only the ID is validated. A count of 0 or a negative count is stored as read.
                if (string.IsNullOrEmpty(palletId))
                {
                    response.SetError("No Pallet ID was set");
                    return;
                }

                var newPalletInfeed = new PalletInfeed
                {
                    PalletID = palletId,
                    AmountOfUnloadedParts = amountOfUnloadedParts
                };

                // Success is reported only after SaveChanges returns.
                PalletInFeedDalManager.Create(db, newPalletInfeed);
                db.SaveChanges();

                response.SetSuccess();
            }
            catch (Exception ex)
            {
                Log.Error("Exception when getting order: " + ex.Message, _machineContext);
                // An error already set earlier in this run is kept rather than replaced by the
                // exception text.
                if (response.IsEmpty)
                    response.SetError("Technical error: " + ex.Message);
            }
            finally
            {
                // Guarantees that the PLC never receives an all-false response, including paths
                // that returned early.
                if (response.IsEmpty)
                    response.SetError("Unknown error");

                // Writes the whole response structure on every path. The write result is
                // discarded.
                _machineContext.OpcUaManager.TryWriteComplexNode(response, out _);
            }
        }
    }
}
