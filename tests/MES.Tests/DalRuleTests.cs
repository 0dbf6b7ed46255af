/*
 * Checks rules of the data-access managers straight against SQLite, with no service running: each
 * test migrates its own temporary database and reopens it by folder through
 * MesFixture.OpenDatabase, for whichever machine it needs.
 */
using MES.DAL;
using MES.Models.DAL;
using Xunit;

namespace MES.Tests;

public class DalRuleTests
{
    /// <summary>
    /// Migrates a fresh database and disposes that context, returning only the folder for the test
    /// to open again.
    /// </summary>
    private static string NewDatabase()
    {
        string folder = Directory.CreateTempSubdirectory("mes-tests").FullName;
        using MesContextManager db = MesFixture.OpenDatabase(folder);
        db.Migrate();
        return folder;
    }

    [Fact]
    public void StemDalManager_Create_refuses_a_missing_DMC_production_order_or_index_number()
    {
        using MesContextManager db = MesFixture.OpenDatabase(NewDatabase());
        // Assert.Throws<Exception> matches the exact type, so each call must throw a plain
        // Exception whose message names the one field left out.
        Assert.Equal("DMC not set", Assert.Throws<Exception>(() => StemDalManager.Create(db, new Stem { ProductionOrder = "PO", IndexNumber = "I" })).Message);
        Assert.Equal("ProductionOrder not set", Assert.Throws<Exception>(() => StemDalManager.Create(db, new Stem { DMC = "D", IndexNumber = "I" })).Message);
        Assert.Equal("IndexNumber not set", Assert.Throws<Exception>(() => StemDalManager.Create(db, new Stem { DMC = "D", ProductionOrder = "PO" })).Message);
    }

    [Fact]
    public void StemDalManager_CreateFakeData_stores_stems_that_can_be_found_by_DMC()
    {
        using MesContextManager db = MesFixture.OpenDatabase(NewDatabase());
        StemDalManager.CreateFakeData(db, 10, 2);
        db.SaveChanges();

        // Passes only if the fake data includes a stem with DMC-11 whose index number is "11";
        // SaveChanges above commits the rows before the lookup.
        Assert.Equal("11", StemDalManager.GetByDMC(db, "DMC-11").IndexNumber);
    }

    [Fact]
    public void RecipeDalManager_Update_adds_the_next_version_and_returns_null_for_an_unknown_index()
    {
        using MesContextManager db = MesFixture.OpenDatabase(NewDatabase());
        RecipeDalManager.Create(db, new Recipe { IndexName = "IDX", DataJson = "{}" });
        db.SaveChanges();

        Recipe? updated = RecipeDalManager.Update(db, "IDX", "{\"Items\":[]}");
        db.SaveChanges();

        // The recipe was created without a Version, and Update is expected to add version 2, so
        // the first stored version counts as 1.
        Assert.Equal(2, updated!.Version);
        Assert.Equal("{\"Items\":[]}", RecipeDalManager.GetLatest(db, "IDX").DataJson);
        Assert.Null(RecipeDalManager.Update(db, "UNKNOWN", "{}"));
    }

    [Fact]
    public void Rows_are_scoped_by_the_machine_it_works_for()
    {
        string folder = NewDatabase();
        using (MesContextManager machine1 = MesFixture.OpenDatabase(folder))
        {
            OrderDalManager.CreateFakeOrders(machine1, 1, 1);
            machine1.SaveChanges();
        }

        using MesContextManager machine2 = MesFixture.OpenDatabase(folder, 2, workForId: 1);
        using MesContextManager machine3 = MesFixture.OpenDatabase(folder, 3);
        // Machine 2 works for machine 1 and so sees its order; machine 3 has no such link and gets
        // null for the same order number in the same file.
        Assert.NotNull(OrderDalManager.GetByOrderNumber(machine2, "O-1"));
        Assert.Null(OrderDalManager.GetByOrderNumber(machine3, "O-1"));
    }
}
