using MES.DAL;
using MES.Models.DAL;
using Xunit;

namespace MES.Tests;

public class MesJobTests(MesFixture fixture) : IClassFixture<MesFixture>
{
    private readonly Plc _plc = fixture.Plc;

    [Fact]
    public void KeepAlive_writes_the_flag_back_false()
    {
        _plc.Set("dataGlobalMESData.bKeepAlive", true);
        // Passes only once the service has written the flag back; Expect waits up to 15 seconds.
        _plc.Expect(("dataGlobalMESData.bKeepAlive", false));
    }

    private void CreateStem(string dmc)
    {
        const string toMes = "dataStemCreationMES.Interface.ToMES.";
        // bStemProcessed is cleared before the trigger so the Expect below waits for the answer to
        // this request, not one left from an earlier stem.
        _plc.Run(toMes + "bStemCreate", (toMes + "sDMC", dmc), (toMes + "sProductionOrder", "PO-1"), (toMes + "sIndexNumber", "IDX-1"), ("dataStemCreationMES.Interface.FromMES.bStemProcessed", false));
        _plc.Expect(("dataStemCreationMES.Interface.FromMES.bStemProcessed", true));
    }

    [Fact]
    public void StemCreation_stores_a_new_DMC_and_answers_DuplicateDMC_and_missing_DMC()
    {
        const string fromMes = "dataStemCreationMES.Interface.FromMES.";
        CreateStem("DMC-100");
        // A new DMC answers alarm code 0 and echoes the stored data with an empty error message.
        _plc.Expect((fromMes + "iAlarmCode", (short)0), (fromMes + "sDMC", "DMC-100"), (fromMes + "sProductionOrder", "PO-1"), (fromMes + "sIndexNumber", "IDX-1"), (fromMes + "sErrorMessage", ""));
        using (MesContextManager db = fixture.OpenDatabase())
        {
            // The row written by the service is read back from the test process through the DAL.
            Assert.Equal("IDX-1", StemDalManager.GetByDMC(db, "DMC-100").IndexNumber);
        }

        CreateStem("DMC-100");
        // Sending the same DMC again gives alarm code 2; the empty DMC below gives code 1 with its
        // own message.
        _plc.Expect((fromMes + "iAlarmCode", (short)2), (fromMes + "sErrorMessage", "Duplicate DMC"));

        CreateStem("");
        _plc.Expect((fromMes + "iAlarmCode", (short)1), (fromMes + "sErrorMessage", "No DMC value was set"));
    }

    [Fact]
    public void FinalAssemblyScan_creates_the_row_then_updates_it()
    {
        const string toMes = "dataFinalAssembly.Interface.ToMES.";
        const string fromMes = "dataFinalAssembly.Interface.FromMES.";
        (string, object)[] scan = [(toMes + "sDMC", "DMC-200"), (toMes + "sProductionOrder", "PO-2"), (toMes + "sIndexNumber", "IDX-2"), (fromMes + "bScanProcessed", false)];
        // The scan array also clears bScanProcessed, so the repeat run below waits for a fresh
        // answer too.
        _plc.Run(toMes + "bScanned", scan);
        _plc.Expect((fromMes + "bScanProcessed", true), (fromMes + "iAlarmCode", (short)0), (fromMes + "sDMC", "DMC-200"), (fromMes + "sProductionOrder", "PO-2"), (fromMes + "sIndexNumber", "IDX-2"));
        DateTime created;
        using (MesContextManager db = fixture.OpenDatabase())
        {
            // Single also proves the first scan stored exactly one row.
            created = db.FinalAssemblyScans.Single(x => x.DMC == "DMC-200").LastUpdatedDateTime;
        }

        _plc.Run(toMes + "bScanned", scan);
        _plc.Expect((fromMes + "bScanProcessed", true));
        using (MesContextManager db = fixture.OpenDatabase())
        {
            // Single still finds one row, and its later timestamp shows the repeat scan updated
            // that row instead of adding another.
            Assert.True(db.FinalAssemblyScans.Single(x => x.DMC == "DMC-200").LastUpdatedDateTime > created);
        }
    }

    [Fact]
    public void StemValidation_answers_the_index_number_of_a_stored_DMC_or_an_error()
    {
        const string toMes = "dataStemValidationMES.Interface.ToMES.";
        const string fromMes = "dataStemValidationMES.Interface.FromMES.";
        using (MesContextManager db = fixture.OpenDatabase())
        {
            // The stem is stored by the test, not the service, so validation must find rows
            // written by others in the shared file.
            StemDalManager.Create(db, new Stem { DMC = "DMC-300", ProductionOrder = "PO-3", IndexNumber = "IDX-3" });
            db.SaveChanges();
        }

        _plc.Run(toMes + "bRequestStemValidation", (toMes + "sDMC", "DMC-300"), (fromMes + "sErrorCause", "pending"));
        _plc.Expect((fromMes + "bStemValidationDone", true), (fromMes + "bError", false), (fromMes + "sStemIndexNumber", "IDX-3"), (fromMes + "sErrorCause", ""));
        // Besides the PLC answers, the service's own log must hold no StemValidationResponse
        // error.
        Assert.DoesNotContain("StemValidationResponse error", fixture.Mes.Output);

        _plc.Run(toMes + "bRequestStemValidation", (toMes + "sDMC", "DMC-301"));
        // An unknown DMC answers the opposite flags, an empty index number and a message quoting
        // the DMC.
        _plc.Expect((fromMes + "bStemValidationDone", false), (fromMes + "bError", true), (fromMes + "sStemIndexNumber", ""), (fromMes + "sErrorCause", "No STEM found for DMC 'DMC-301'"));
    }

    [Fact]
    public void PalletInfeed_stores_the_pallet_or_answers_a_missing_pallet_ID()
    {
        const string toMes = "dataInfeedPalletMes.Interface.ToMES.";
        const string fromMes = "dataInfeedPalletMes.Interface.FromMES.";
        // The part count is written as a short; the stored row must then hold 12.
        _plc.Run(toMes + "bPalletInfoAvailable", (toMes + "sPalletID", "P-1"), (toMes + "iAmountOfUnloadedParts", (short)12), (fromMes + "sErrorCause", "pending"));
        _plc.Expect((fromMes + "bPalletInfoStored", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""));
        using (MesContextManager db = fixture.OpenDatabase())
        {
            Assert.Equal(12, db.PalletInFeeds.Single(x => x.PalletID == "P-1").AmountOfUnloadedParts);
        }

        // sErrorCause is not reset here, since the expected text differs from the empty one left
        // by the run above.
        _plc.Run(toMes + "bPalletInfoAvailable", (toMes + "sPalletID", ""));
        _plc.Expect((fromMes + "bPalletInfoStored", false), (fromMes + "bError", true), (fromMes + "sErrorCause", "No Pallet ID was set"));
    }

    [Fact]
    public void PalletOutfeed_stores_the_pallet_or_answers_a_missing_pallet_ID()
    {
        const string toMes = "dataOufeedPalletMes.Interface.ToMES.";
        const string fromMes = "dataOufeedPalletMes.Interface.FromMES.";
        _plc.Run(toMes + "bPalletInfoAvailable", (toMes + "sPalletID", "P-2"), (toMes + "iQuantityWeldedValves", (short)7), (toMes + "sVariantName", "V-2"), (toMes + "sOrderNumber", "O-2"), (fromMes + "sErrorCause", "pending"));
        _plc.Expect((fromMes + "bPalletInfoStored", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""));
        using (MesContextManager db = fixture.OpenDatabase())
        {
            PalletOutfeed pallet = db.PalletOutFeeds.Single(x => x.PalletID == "P-2");
            Assert.Equal((7, "V-2", "O-2"), (pallet.QuantityWeldedValves, pallet.VariantName, pallet.OrderNumber));
        }

        _plc.Run(toMes + "bPalletInfoAvailable", (toMes + "sPalletID", ""));
        _plc.Expect((fromMes + "bPalletInfoStored", false), (fromMes + "bError", true), (fromMes + "sErrorCause", "No Pallet ID was set"));
    }

    [Fact]
    public void Process_stores_the_process_data_once_per_stem()
    {
        const string fromMes = "dataProcessDataMES.Interface.FromMES.";
        (string, object)[] data = [("dataProcessDataMES.ProcessData.sStemRfID", "RF-1"), ("dataProcessDataMES.ProcessData.rWeldingCurrent", 1.5f), (fromMes + "sErrorCause", "pending")];
        _plc.Run("dataProcessDataMES.Interface.ToMES.bProcessInfoAvailable", data);
        _plc.Expect((fromMes + "bProcessInfoStored", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""));
        using (MesContextManager db = fixture.OpenDatabase())
        {
            string json = ProcessDataDalManager.GetByStemRfId(db, "RF-1").DataJson;
            // The test expects the stored JSON to have a space after each colon and both written
            // values under Value.
            Assert.Contains("\"Value\": \"RF-1\"", json);
            Assert.Contains("\"Value\": 1.5", json);
        }

        _plc.Run("dataProcessDataMES.Interface.ToMES.bProcessInfoAvailable", data);
        // Sending the same RF ID again is refused and leaves bProcessInfoStored false; the message
        // is matched exactly as the service writes it.
        _plc.Expect((fromMes + "bProcessInfoStored", false), (fromMes + "bError", true), (fromMes + "sErrorCause", "Process data for Stem Rf ID 'RF-1' alread exists"));
    }

    private void RunRecipe(string trigger, string indexName)
    {
        const string toMes = "dataParameterMES.Interface.ToMES.";
        _plc.Run(toMes + trigger, (toMes + "sIndexName", indexName), ("dataParameterMES.Interface.FromMES.sErrorCause", "pending"));
    }

    [Fact]
    public void Parameter_creates_updates_and_loads_recipes()
    {
        const string fromMes = "dataParameterMES.Interface.FromMES.";
        const string welding = "dataParameterMES.ParameterData.iWeldingTime";
        // These parameter values go into the recipe: 5 and 2.25 at creation, 9 after the update.
        _plc.Set(welding, (short)5);
        _plc.Set("dataParameterMES.ParameterData.lrWeldingEnergy", 2.25);
        RunRecipe("bCreateRecipe", "IDX-P");
        _plc.Expect((fromMes + "bRecipeCreated", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""));

        RunRecipe("bCreateRecipe", "IDX-P");
        _plc.Expect((fromMes + "bError", true), (fromMes + "sErrorCause", "Recipe with IndexName 'IDX-P' already exists"));
        // The test lowers bCreateRecipe itself so that only bUpdateRecipe is raised for the next
        // request.
        _plc.Set("dataParameterMES.Interface.ToMES.bCreateRecipe", false);

        _plc.Set(welding, (short)9);
        RunRecipe("bUpdateRecipe", "IDX-P");
        _plc.Expect((fromMes + "bRecipeUpdated", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""));
        _plc.Set("dataParameterMES.Interface.ToMES.bUpdateRecipe", false);
        using (MesContextManager db = fixture.OpenDatabase())
        {
            // Creation gave version 1 and the update version 2, as the DAL test also expects.
            Assert.Equal(2, RecipeDalManager.GetLatest(db, "IDX-P").Version);
        }

        // Zeroing the parameters first means the values expected below can only come from the
        // loaded recipe: 9, not 5, shows the latest version is the one loaded.
        _plc.Set(welding, (short)0);
        _plc.Set("dataParameterMES.ParameterData.lrWeldingEnergy", 0d);
        RunRecipe("bRequestRecipe", "IDX-P");
        _plc.Expect((fromMes + "bRecipeDataLoaded", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""), (welding, (short)9), ("dataParameterMES.ParameterData.lrWeldingEnergy", 2.25));

        RunRecipe("bRequestRecipe", "IDX-UNKNOWN");
        // An unknown index name leaves bRecipeDataLoaded false; an empty one is answered with its
        // own message.
        _plc.Expect((fromMes + "bRecipeDataLoaded", false), (fromMes + "bError", true), (fromMes + "sErrorCause", "Could not find Recipe for IndexName 'IDX-UNKNOWN'"));

        RunRecipe("bRequestRecipe", "");
        _plc.Expect((fromMes + "bError", true), (fromMes + "sErrorCause", "No indexName received"));
    }

    [Fact]
    public void NewOrder_writes_the_oldest_unfinished_order_or_answers_none()
    {
        const string fromMes = "dataOrderInfo.MES.NewOrder.Interface.FromMES.";
        const string order = "dataOrderInfo.MES.NewOrder.Order.";
        // The first request expects the shared database to hold no unfinished order yet, so the
        // job answers an error and loads nothing.
        _plc.Run("dataOrderInfo.MES.NewOrder.Interface.ToMES.bNewOrderPosible", (fromMes + "sErrorCause", "pending"));
        _plc.Expect((fromMes + "bNewOrderLoaded", false), (fromMes + "bError", true), (fromMes + "sErrorCause", "No unfinished order exists"));

        using (MesContextManager db = fixture.OpenDatabase())
        {
            OrderDalManager.CreateFakeOrders(db, 500, 2);
            db.SaveChanges();
        }
        _plc.Run("dataOrderInfo.MES.NewOrder.Interface.ToMES.bNewOrderPosible", (fromMes + "sErrorCause", "pending"));
        // After the fake orders are stored, order "500" is expected with these values; 1 is an int
        // and 5 a short so that Equals matches the tag types.
        _plc.Expect((fromMes + "bNewOrderLoaded", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""),
            (order + "sOrderNumber", "500"), (order + "diAmountToProduce", 1), (order + "iInfeedPositionBody2", (short)5));
    }

    [Fact]
    public void FinishedOrder_marks_the_order_finished_once()
    {
        const string fromMes = "dataOrderInfo.MES.FinishedOrder.Interface.FromMES.";
        const string order = "dataOrderInfo.MES.FinishedOrder.Order.";
        using (MesContextManager db = fixture.OpenDatabase())
        {
            // FinishedDataJson starts null so the assertion on it below shows the job filled it.
            OrderDalManager.Create(db, new Order { OrderNumber = "O-600", DataJson = "{}", FinishedDataJson = null });
            db.SaveChanges();
        }

        // diAmountProducedOK is written as an int; the stored finished JSON must then hold 7.
        _plc.Run("dataOrderInfo.MES.FinishedOrder.Interface.ToMES.bReportOrderFinished", (order + "sOrderNumber", "O-600"), (order + "diAmountProducedOK", 7), (fromMes + "sErrorCause", "pending"));
        _plc.Expect((fromMes + "bOrderDataSaved", true), (fromMes + "bError", false), (fromMes + "sErrorCause", ""));
        using (MesContextManager db = fixture.OpenDatabase())
        {
            Order finished = OrderDalManager.GetByOrderNumber(db, "O-600");
            Assert.True(finished.Finished);
            Assert.NotNull(finished.FinishedDateTime);
            Assert.Contains("\"Value\": 7", finished.FinishedDataJson);
        }

        // The order number is left in its tag from the run above, so this reports O-600 again.
        _plc.Run("dataOrderInfo.MES.FinishedOrder.Interface.ToMES.bReportOrderFinished", (fromMes + "sErrorCause", "pending"));
        // StartsWith is used because the message goes on past the fixed text.
        Wait.Until(() => _plc.Get(fromMes + "sErrorCause") is string cause && cause.StartsWith("Order 'O-600' has already been marked as finished on "), () => $"{_plc.Get(fromMes + "sErrorCause")}");

        // An unknown order number answers bError with a not-found message.
        _plc.Run("dataOrderInfo.MES.FinishedOrder.Interface.ToMES.bReportOrderFinished", (order + "sOrderNumber", "O-601"));
        _plc.Expect((fromMes + "bError", true), (fromMes + "sErrorCause", "Order 'O-601' not found"));
    }
}
