/*
 * Handles recipe requests from a machine over OPC UA: the machine raises one of three boolean
 * trigger tags, and this job creates, updates or loads a recipe stored in the database under the
 * index name the machine supplies. ValueChanged only records the latest values of the tags
 * returned by GetReadTagNames, and Run later acts on them. Run relies on Init having built the
 * data and response structures beforehand. Each handled trigger reuses one ParameterResponse
 * instance, which is cleared, filled by the chosen operation and written back to the FromMES node.
 * lastUsedTriggerDateTime, consulted by both ValueChanged and Run, makes each trigger timestamp
 * count once.
 */
using Microsoft.EntityFrameworkCore;
using MES.DAL;
using MES.Managers;
using MES.Models;
using MES.Models.DAL;
using OpcUA.Common;
using Opc.UaFx;
using Opc.UaFx.Client;

namespace MES.Jobs
{
	internal class ParameterJob : IJob
	{
        /// <summary>
        /// Trigger tags the machine sets; only these three are monitored, while the index name
        /// beside them is read on demand.
        /// </summary>
        private readonly OpcNodeId tagTriggerRequest;
        private readonly OpcNodeId tagTriggerUpdate;
        private readonly OpcNodeId tagTriggerCreate;

		private readonly OpcNodeId tagTriggerDataIndexName;

        private readonly OpcNodeId tagDataComplex;
		private readonly OpcNodeId tagResponseComplex;
        /// <summary>
        /// Node structures built by Init; _complexData describes the recipe values that are read
        /// for create and update and written for a request.
        /// </summary>
        private ComplexNode? _complexData;
        private ComplexNode? _complexResponse;
        /// <summary>
        /// Single response instance shared by all recipe operations; Run clears it, the chosen
        /// operation fills it, and finally writes it back.
        /// </summary>
        private ParameterResponse? _complexResponseWithValues;

		public MachineContext _machineContext;

		private ObcValue<bool> triggerCreate;
		private ObcValue<bool> triggerRequest;
        private ObcValue<bool> triggerUpdate;
        /// <summary>
        /// Timestamp of the last trigger Run acted on; starting at MinValue lets the first trigger
        /// with a real timestamp through.
        /// </summary>
        private DateTime lastUsedTriggerDateTime = DateTime.MinValue;

        public ParameterJob(MachineContext machineContext)
		{
			_machineContext = machineContext;
            // Each node id is built from its tag path in the namespace index configured for this
            // machine's OPC UA connection.
            tagTriggerRequest = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""bRequestRecipe""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagTriggerUpdate = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""bUpdateRecipe""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagTriggerCreate = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""bCreateRecipe""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagTriggerDataIndexName = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""ToMES"".""sIndexName""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
            tagDataComplex = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""ParameterData""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
			tagResponseComplex = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

		/// <summary>
		/// Builds the node structures lazily: each one is created only while still null, unless
		/// force is set, which rebuilds both. CreateFromFileOrOpc takes a per-machine JSON file in
		/// the cache folder, named by the machine id, or the server node as its source.
		/// </summary>
		public void Init(bool force = false)
		{
			if (force || _complexData == null)
			{
                string complexDataFolder = MESConfig.Global.CacheFolder;
                string complexDataPath = Path.Combine(complexDataFolder, $"{_machineContext.Config.Id}_Parameter_ComplexData.json");
                _complexData = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagDataComplex, complexDataPath);
            }

            if (force || _complexResponse == null)
            {
                string complexResponseFolder = MESConfig.Global.CacheFolder;
                string complexResponsePath = Path.Combine(complexResponseFolder, $"{_machineContext.Config.Id}_Parameter_ComplexResponse.json");
                
                _complexResponse = ComplexNode.CreateFromFileOrOpc(_machineContext.OpcUaManager.Client, tagResponseComplex, complexResponsePath);
                // Wraps the response structure in a ParameterResponse so outcome flags can be set
                // by property; the factory hands over the machine context the response needs for
                // its tag ids and logging.
                _complexResponseWithValues = ComplexNodeWithValues.CreateFrom<ParameterResponse>(_complexResponse, () =>
				{
					return new ParameterResponse(_machineContext);
				});
            }
        }

		/// <summary>
		/// Only the trigger tags are handed out for monitoring; the index name and recipe data are
		/// read when a trigger is handled.
		/// </summary>
		public IEnumerable<OpcNodeId> GetReadTagNames()
		{
            yield return tagTriggerRequest;
            yield return tagTriggerUpdate;
            yield return tagTriggerCreate;
        }

		/// <summary>
		/// Keeps the newest value of each trigger. Changes stamped at or before the last handled
		/// trigger are dropped, so an older notification cannot revive a trigger Run already acted
		/// on. Tags are matched by their string form.
		/// </summary>
		public void ValueChanged(ObcValueChange obcValueChange)
		{
			if (obcValueChange.TimeStamp <= lastUsedTriggerDateTime) { return; }

            if (obcValueChange.Tag.ValueAsString == tagTriggerCreate.ValueAsString)
			{
				DataManager.TryCastGet<bool>(obcValueChange, ref triggerCreate); 
                return; // since need to transfer all data values
            }
            if (obcValueChange.Tag.ValueAsString == tagTriggerRequest.ValueAsString)
            {
                DataManager.TryCastGet<bool>(obcValueChange, ref triggerRequest);
                return; // since need to transfer all data values
            }
            if (obcValueChange.Tag.ValueAsString == tagTriggerUpdate.ValueAsString)
            {
                DataManager.TryCastGet<bool>(obcValueChange, ref triggerUpdate);
				return; // since need to transfer all data values
            }
        }

		/// <summary>
		/// Acts only when exactly one trigger is true with good quality. For example, create and
		/// update both true gives cnt 2, so nothing is done and no response is written until the
		/// state is unambiguous.
		/// </summary>
		public void Run()
		{
			// Only reaction with changed timestamps for recipe txQuery;;
			var ts = DateTime.MinValue;
			bool isTriggerCreate = triggerCreate.Value && triggerCreate.Quality;
			bool isTriggerRequest = triggerRequest.Value && triggerRequest.Quality;
			bool isTriggerUpdate = triggerUpdate.Value && triggerUpdate.Quality;
			int cnt = 0;
			if (isTriggerCreate)
			{
				ts = triggerCreate.Timestamp;
				cnt++;
			}
			if (isTriggerRequest)
			{
                ts = triggerRequest.Timestamp;
                cnt++;
			}
            if (isTriggerUpdate)
            {
                ts = triggerUpdate.Timestamp;
                cnt++;
            }
            if (cnt != 1)
			{
				return;
			}

			// If Run is called again before a new change arrives, the stored timestamp is
			// unchanged and the request is skipped.
			if (ts == lastUsedTriggerDateTime)
			{
				// already used this change before;
				return;
			}
			// Recorded before any work starts, so a trigger whose handling fails is not retried
			// for the same timestamp.
			this.lastUsedTriggerDateTime = ts;


			// this request has a nested result in the return
			// therefore use the same instance of ParameterResponse
			// for the entirerequest and response.
			var result = _complexResponseWithValues;

			// Every return inside the try still passes through finally, so the response is written
			// on each path past this point, the error returns below included.
			try
			{
                // Removes the flags left by the previous request before any outcome is set;
                // otherwise IsEmpty would stay false and the old result could be written again.
                result.Clear();


				// A failed read or an empty index name ends with an error response, and no recipe
				// operation runs.
				if (!_machineContext.OpcUaManager.TryReadNodeValue<string>(tagTriggerDataIndexName, out var indexName, out var readErrorMessage))
                {
                    result.SetError(readErrorMessage);
                    return;
                }
                if (string.IsNullOrEmpty(indexName))
                {
                    result.SetError("No indexName received");
                    return;
                }

                if (isTriggerCreate)
                {
					CreateRecipe(indexName, ref result);
				}
                else if (isTriggerUpdate)
                {
                    UpdateRecipe(indexName, ref result);
                }
                else if (isTriggerRequest)
                {
                    RequestRecipe(indexName, ref result);
                }
				else
				{
					result.SetError("Invalid recipe trigger received in ParameterJob");
                }
                return;
			}
			catch (Exception ex)
			{
				Log.Error($"Exception when handling recipe: " + ex.Message + " - " + ex.StackTrace, _machineContext);
                // An error already set by the called operation is kept; only a response with no
                // flag set gets the exception message.
                if (result.IsEmpty) { result.SetError("Technical error: " + ex.Message); }
                return;
			}
			finally
			{
				// Always write resoonse back to OPC UA
                if (result.IsEmpty) { result.SetError("Unknown error"); }
                // The write result is discarded, so a failed write is not reported any further
                // here.
                _machineContext.OpcUaManager.TryWriteComplexNode(result, out _);
			}
		}

		/// <summary>
		/// Reads the machine's current recipe values through the _complexData structure, refuses an
		/// index name that already has a recipe, and stores the values as JSON in a new Recipe row.
		/// Success is flagged only after SaveChanges returns. An exception before that leaves the
		/// response empty, so the catch sets a technical error.
		/// </summary>
		private void CreateRecipe(string indexName, ref ParameterResponse response)
		{
			try
			{
				// Read data from OPC UA
				var recipeFromOpc = ComplexNodeWithValues.ReadFromOpc<ParameterResponse>(_machineContext.OpcUaManager.Client, _complexData, () => { return new ParameterResponse(_machineContext); }, out var readErrors);
				if (readErrors != null && readErrors.Count > 0) 
				{
                    response.SetError("Unable to read data from OPC: " + string.Join(", ", readErrors));
					return;
				}

				// Opened after the OPC read, so no database context is created when the read
				// fails; it is disposed when the method leaves.
				using var mesContext = new MesContextManager(_machineContext);

				var existingRecipeFromDatabase = RecipeDalManager.GetLatest(mesContext, indexName);
				if (existingRecipeFromDatabase != null)
				{
                    response.SetError($"Recipe with IndexName '{indexName}' already exists");
					return;
				}

				var recipeAsJson = recipeFromOpc.ToJson();
				var recipeToSave = new Recipe { IndexName = indexName, DataJson = recipeAsJson };

				RecipeDalManager.Create(mesContext, recipeToSave);
				mesContext.SaveChanges();
                response.SetSuccessCreated();
            }
			catch (Exception ex)
			{
                if (response.IsEmpty) { response.SetError("Technical error: " + ex.Message); }
                Log.Error("Exception when creating recipe: " + ex.Message, _machineContext);
			}
		}

        /// <summary>
        /// Same flow as CreateRecipe, but it needs an existing recipe: the OPC values replace the
        /// stored JSON through RecipeDalManager.Update, and a null result from Update is reported
        /// as not found. Its catch sets the technical error whether or not an outcome was already
        /// set.
        /// </summary>
        private void UpdateRecipe(string indexName, ref ParameterResponse response)
        {
            try
            {
                // Read data from OPC UA
                var recipeFromOpc = ComplexNodeWithValues.ReadFromOpc<ParameterResponse>(_machineContext.OpcUaManager.Client, _complexData, () => { return new ParameterResponse(_machineContext); }, out var readErrors);
                if (readErrors != null && readErrors.Count > 0)
                {
                    response.SetError("Unable to read data from OPC: " + string.Join(", ", readErrors));
                    return;
                }

                using var mesContext = new MesContextManager(_machineContext);

                var existingRecipeFromDatabase = RecipeDalManager.GetLatest(mesContext, indexName);
                if (existingRecipeFromDatabase == null)
                {
                    response.SetError($"Recipe with IndexName '{indexName}' does not exist");
                    return;
                }

                var recipeAsJson = recipeFromOpc.ToJson();

                var savedRecipe = RecipeDalManager.Update(mesContext, indexName, recipeAsJson);

                if(savedRecipe == null)
				{
                    Log.Error($"Could not update Recipe for IndexName '{indexName}'. Recipe not found.", _machineContext);
                    response.SetError($"Could not find Recipe for IndexName '{indexName}'");
                    return;
                }

                mesContext.SaveChanges();
                response.SetSuccessUpdated();
            }
            catch (Exception ex)
            {
                response.SetError("Technical error: " + ex.Message);
                Log.Error("Exception when updating recipe: " + ex.Message, _machineContext);
            }
        }

        /// <summary>
        /// Loads the latest stored recipe for the index name, writes its values to the machine, and
        /// reads them back to confirm. It repeats this write and read-back round until the values
        /// match or the retries run out.
        /// </summary>
        private void RequestRecipe(string indexName, ref ParameterResponse response)
		{
            try
            {
                using var mesContext = new MesContextManager(_machineContext);
                var savedRecipe = RecipeDalManager.GetLatest(mesContext, indexName);

                if (savedRecipe == null)
                {
                    response.SetError($"Could not find Recipe for IndexName '{indexName}'");
                    return;
                }


                // The stored JSON is mapped onto the structure Init loaded, so writing uses that
                // node layout.
                var recipeFromDb = ComplexNodeWithValues.CreateFromJson(savedRecipe.DataJson, _complexData);

                bool isValid = false;


                // retries is decremented at the top of each round: starting at 5, the rounds see
                // 4, 3, 2, 1, 0, so there are at most five writes. In the fifth round, a mismatch
                // with logged errors returns at retries <= 0; otherwise the loop condition ends it
                // and the check after the loop sets the error.
                int retries = 5;
                // Structure used for the read-back; it is narrowed together with recipeFromDb when
                // only some nodes differ.
                ComplexNode complexNodeForOpc = _complexData;

				// Round number handed to DataEquals, starting at 1 and incremented after each
				// comparison.
				int validationCnt = 1;

				do
				{
					retries--;
					if (retries < 0) { break; }
                    // Write data to OPC UA
                    if (!_machineContext.OpcUaManager.TryWriteComplexNode(recipeFromDb, out var writeErrors))
					{
						response.SetError("Unable write database data into OPC: " + string.Join(", ", writeErrors));
						return;
					}

					// Validate properties that are not read and written using complex node
					// (For example data values that are used on the machine side, but not writeable on the HMI)
					var recipeFromOpc = ComplexNodeWithValues.ReadFromOpc<ComplexNodeWithValues>(_machineContext.OpcUaManager.Client, complexNodeForOpc, () => { return new ComplexNodeWithValues(); }, out var readErrors);
					if (readErrors != null && readErrors.Count > 0)
					{
						response.SetError("Unable to read data from OPC: " + string.Join(", ", readErrors));
						return;
					}
					// DataEquals returns whether the values match, the node ids that differ, and
					// messages describing the differences.
					isValid = recipeFromOpc.DataEquals(recipeFromDb, out var differentNodeIds, out var validationErrors, validationCnt++);

					if (isValid) { break; } // valid, finish now and proceed with response.
					if (validationErrors?.Count > 0)
					{
						// found differences -> reduce essentage;
						foreach (var error in validationErrors)
						{
							Log.Error(error, _machineContext);
						}

						// Narrowing happens only when some but not all items differ. For example,
						// if 3 of 40 items differ, the next round writes and re-reads just those
						// 3; when every item differs, the full set is kept.
						if (differentNodeIds?.Count > 0 && recipeFromDb.Items.Count != differentNodeIds.Count)
						{
							// clone it for filtered Nodde Ids
							recipeFromDb = recipeFromDb.CloneForOpcNodeIds<ComplexNodeWithValues>(differentNodeIds);
                            complexNodeForOpc = complexNodeForOpc.CloneForOpcNodeIds(differentNodeIds);
                        }
						if (retries <= 0)
						{
							// Out of retries
							response.SetError("Unable to write data to OPC. Validation failed.");
							return;
						}
						// In a do-while, continue jumps to the loop condition, so another round
						// starts only while retries is above zero.
						continue; // Start loop again
					}
                } while (!isValid && retries > 0);


                // Reached when the loop ends without a match, including rounds where DataEquals
                // returned false without reporting errors.
                if (!isValid)
				{
                    // Validation failed and OPC is still different.
					response.SetError("Unable to write data to OPC. Validation failed.");
					return;
				}
                // Validation OK, finish response now.
				response.SetSuccessRequested();
            }
			catch (Exception ex)
			{
				// An error set earlier, such as a failed write, is kept; the exception message
				// only fills an empty response.
				if (response.IsEmpty) { response.SetError("Technical error: " + ex.Message); }
				Log.Error("Exception when getting recipe: " + ex.Message, _machineContext);
			}
		}

        /// <summary>
        /// Typed view over the FromMES response structure, where each property gets or sets the
        /// value of one node. The outcome is one of the three success flags or Error, and every
        /// setter method leaves at most one of them true.
        /// </summary>
        public class ParameterResponse : ComplexNodeWithValues
        {
            private readonly OpcNodeId _tagRecipeDataLoaded;
            private readonly OpcNodeId _tagRecipeUpdated;
            private readonly OpcNodeId _tagRecipeCreate;
            private readonly OpcNodeId _tagError;
            private readonly OpcNodeId _tagErrorCause;
            private readonly MachineContext _machineContext;
            public bool RecipeDataLoaded { get { return GetValueBool(_tagRecipeDataLoaded); } set { SetValue(_tagRecipeDataLoaded, value); } }
            public bool RecipeUpdated { get { return GetValueBool(_tagRecipeUpdated); } set { SetValue(_tagRecipeUpdated, value); } }
            public bool RecipeCreate { get { return GetValueBool(_tagRecipeCreate); } set { SetValue(_tagRecipeCreate, value); } }
            public bool Error { get { return GetValueBool(_tagError); } set { SetValue(_tagError, value); } }
            public string ErrorCause { get { return GetValueString(_tagErrorCause); } set { SetValue(_tagErrorCause, value); } }

			/// <summary>
			/// ErrorCause plays no part; only the four flags decide whether an outcome has been
			/// set.
			/// </summary>
			public bool IsEmpty => !RecipeCreate 
								&& !RecipeDataLoaded 
								&& !RecipeUpdated 
								&& !Error;

            public ParameterResponse(MachineContext machineContext) : base()
            {
                _machineContext = machineContext;

                _tagRecipeDataLoaded = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bRecipeDataLoaded""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagRecipeUpdated = OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bRecipeUpdated""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagRecipeCreate =  OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bRecipeCreated""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagError =         OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""bError""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                _tagErrorCause =    OpcNodeCache.GetOrCreate(@"""dataParameterMES"".""Interface"".""FromMES"".""sErrorCause""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
                
                
            }

			/// <summary>
			/// Resets every flag and the cause text; each success setter calls it first so earlier
			/// flags cannot linger.
			/// </summary>
			public void Clear()
			{
                Error           = false;
                ErrorCause		= "";
                RecipeCreate	= false;
				RecipeDataLoaded = false;
				RecipeUpdated	= false;
            }

            public void SetError(string errorMessage)
            {
				Log.Error("ParameterResponse error: " + errorMessage, _machineContext);
                Error = true;
				// A null message becomes "Unknown error"; any other message passes through
				// TrimErrorMessage before it is stored, and every error is also logged.
				ErrorCause = errorMessage?.TrimErrorMessage() ?? "Unknown error";

                RecipeCreate = false;
                RecipeDataLoaded = false;
                RecipeUpdated = false;
            }

            public void SetSuccessCreated()
            {
                Clear();
                RecipeCreate = true;
            }

            public void SetSuccessUpdated()
            {
                Clear(); 
                RecipeUpdated = true;
            }

            public void SetSuccessRequested()
            {
                Clear();
                RecipeDataLoaded = true;
            }
        }
    }
}
