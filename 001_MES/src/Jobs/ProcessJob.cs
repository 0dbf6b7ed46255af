/*
 * Stores process data that a machine reports over OPC UA. When the machine raises its single
 * trigger tag, the job reads the process data structure, checks the stem RF id it contains, and
 * saves the data as JSON in a new database row, refusing ids already stored. ValueChanged records
 * the latest trigger value, and Run decides whether that trigger is new before calling
 * CreateProcessData. CreateProcessData always writes the outcome back to the FromMES response
 * node. Run relies on Init having built the data and response structures beforehand.
 */
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using OpcUA.Common;
using Opc.UaFx;
using Opc.UaFx.Client;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MES.Jobs
{
    internal class ProcessJob : IJob
	{
		private readonly OpcNodeId tagTrigger;
		private readonly OpcNodeId tagDataComplex;
		private readonly OpcNodeId tagResponseComplex;
		private ComplexNode? _complexData;
		private ComplexNode? _complexResponse;
		/// <summary>
		/// Shared response instance, cleared and refilled for each handled trigger.
		/// </summary>
		private ProcessResponse? _complexResponseWithValues;
		readonly MachineContext _machineContext;


		ObcValue<bool> trigger;
		/// <summary>
		/// Timestamp of the last trigger handled; MinValue lets the first real trigger through.
		/// </summary>
		private DateTime lastUsedTriggerDateTime = DateTime.MinValue;

		public ProcessJob(MachineContext machineContext) 
		{ 
			_machineContext = machineContext;
            tagTrigger = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""ToMES"".""bProcessInfoAvailable""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagDataComplex = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""ProcessData""", _machineContext.Config.OpcUaConnection.NamespaceIndex); 
            tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        /// <summary>
        /// Builds each structure only while it is missing, unless force is set. The cache file
        /// names hold the machine id and a Process part, so they stay apart from the parameter
        /// job's files.
        /// </summary>
        public void Init(bool force)
        {
            if (force || _complexData == null)
            {
                string complexDataFolder = MESConfig.Global.CacheFolder;
                string complexDataPath = Path.Combine(complexDataFolder, $"{_machineContext.Config.Id}_Process_ComplexData.json");
                _complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagDataComplex, complexDataPath);
            }

            if (force || _complexResponse == null)
            {
                string complexResponseFolder = MESConfig.Global.CacheFolder;
                string complexResponsePath = Path.Combine(complexResponseFolder, $"{_machineContext.Config.Id}_Process_ComplexResponse.json");

                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, complexResponsePath);
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom<ProcessResponse>(_complexResponse, () =>
                {
                    return new ProcessResponse(_machineContext);
                });
            }
        }

		public IEnumerable<OpcNodeId> GetReadTagNames()
		{
			yield return tagTrigger;

		}

		/// <summary>
		/// Drops notifications not newer than the last handled trigger, so an old true value cannot
		/// be picked up again.
		/// </summary>
		public void ValueChanged(ObcValueChange obcValueChange)
		{
            if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime) { return; }


            
            if (obcValueChange.Tag.ValueAsString == tagTrigger.ValueAsString)
			{
				DataManager.TryCastGet<bool>(obcValueChange, ref trigger);
				return;
			}
		}

		/// <summary>
		/// A trigger is handled once per timestamp: it must be true, of good quality, and stamped
		/// differently from the last handled one. Its timestamp is recorded before
		/// CreateProcessData runs, so a failed attempt is not repeated for the same timestamp.
		/// </summary>
		public void Run()
		{
			if (!trigger.Value) { return; }

			if (!trigger.Quality) { return; }

			if (trigger.Timestamp == lastUsedTriggerDateTime)
			{
				// already used this change before;
				return;
			}
			this.lastUsedTriggerDateTime = trigger.Timestamp;

			CreateProcessData();
		}

		/// <summary>
		/// Every return inside the try passes through finally, which gives an empty response a
		/// generic error and writes it to OPC UA.
		/// </summary>
		private void CreateProcessData()
		{
            var result = _complexResponseWithValues;
            result.Clear();

			try
			{
				// The database context is opened before the OPC read and disposed when the method
				// leaves.
				using var mesContext = new MesContextManager(_machineContext);

				var dataFromOpc = ComplexNodeWithValues.ReadFromOpc<ProcessOpcData>(_machineContext.OpcUaManager.Client, _complexData, () => { return new ProcessOpcData(_machineContext); }, out var readErrors);
				if (readErrors != null && readErrors.Count > 0)
				{
                    result.SetError("Unable to read data from OPC: " + string.Join(", ", readErrors));
					return;
				}

				var stemRfId = dataFromOpc.StemRfId;

				// A null or empty stem RF id is rejected before any database lookup.
				if (string.IsNullOrEmpty(stemRfId))
				{
					result.SetError("Stem Rf ID not set");
					return;
				}

				var existingProcessData = ProcessDataDalManager.GetByStemRfId(mesContext, stemRfId);

				// Process data is stored at most once per stem RF id; a repeated id gives an error
				// response, and nothing is saved.
				if (existingProcessData != null)
				{
					result.SetError($"Process data for Stem Rf ID '{stemRfId}' alread exists");
					return;
				}

				var newProcessData = new ProcessData { StemRfId = stemRfId, DataJson = dataFromOpc.ToJson() };

				ProcessDataDalManager.Create(mesContext, newProcessData);
				mesContext.SaveChanges();

				result.SetSuccess();
            }
			catch (Exception ex)
			{
				Log.Error("Exception when creating process data: " + ex.Message, _machineContext);
				if(result.IsEmpty)
				{
                    result.SetError("Technical error: " + ex.Message);
                }
			}
			finally 
			{
                if (result.IsEmpty)
                {
                    result.SetError("Unknown error");
                }

                // The write result is discarded.
                _machineContext.OpcUaManager.TryWriteComplexNode(result, out _);
            }
		}

		/// <summary>
		/// Values read through the process data structure; only the stem RF id is exposed as a
		/// property, and the rest is stored through ToJson.
		/// </summary>
		private class ProcessOpcData : ComplexNodeWithValues
		{
			private readonly OpcNodeId _tagStemRfId;
			private readonly MachineContext _machineContext;

			public string StemRfId { get { return GetValueString(_tagStemRfId); } set { SetValue(_tagStemRfId, value); } }

            public ProcessOpcData(MachineContext machineContext) : base()
            {
                _machineContext = machineContext;

                _tagStemRfId = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""ProcessData"".""sStemRfID""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                
            }
		}

        /// <summary>
        /// Typed view over the FromMES response: ProcessInfoStored marks success, and Error with
        /// ErrorCause marks failure. The setter methods never leave both flags true.
        /// </summary>
        private class ProcessResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagProcessInfoStored;
			private readonly OpcNodeId _tagError;
			private readonly OpcNodeId _tagErrorCause;
			private readonly MachineContext _machineContext;
            public bool ProcessInfoStored { get { return GetValueBool(_tagProcessInfoStored); } set { SetValue(_tagProcessInfoStored, value); } }
			public bool Error { get { return GetValueBool(_tagError); } set { SetValue(_tagError, value); } }
			public string ErrorCause { get { return GetValueString(_tagErrorCause); } set { SetValue(_tagErrorCause, value); } }


			/// <summary>
			/// ErrorCause is ignored; the response counts as empty when neither flag is set.
			/// </summary>
			public bool IsEmpty => !Error && !ProcessInfoStored;

            public ProcessResponse(MachineContext machineContext) : base()
            {
                _machineContext = machineContext;

                _tagProcessInfoStored = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES"".""bProcessInfoStored""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES"".""bError""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause = OpcNodeCache.GetOrCreate(@"""dataProcessDataMES"".""Interface"".""FromMES"".""sErrorCause""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                
                
            }

            /// <summary>
            /// Returns the instance for chaining, though CreateProcessData ignores the return
            /// value.
            /// </summary>
            public ProcessResponse Clear()
            {
                Error = false;
                ErrorCause = "";
                ProcessInfoStored = false;
                return this;
            }

            public void SetError(string errorMessage)
            {
                Log.Error("ProcessResponse error: " + errorMessage, _machineContext);
                Error = true;
                // A null message becomes "Unknown error"; any other message is trimmed by
                // TrimErrorMessage, and every error is logged first.
                ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";
                ProcessInfoStored = false;
            }

            public void SetSuccess()
            {
                Error = false;
                ErrorCause = "";
                ProcessInfoStored = true;
            }
        }
    }
}
