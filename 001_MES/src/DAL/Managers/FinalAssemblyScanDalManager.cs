/*
 * Upserts a final assembly scan keyed by the combination of DMC, production order and index
 * number. CreateOrUpdate looks the row up with Get and branches: a missing row is stamped,
 * validated and added, and an existing row only has its update timestamp refreshed. No SaveChanges
 * call is made here, so persisting either branch is left to the caller's context.
 */
using MES.Models.DAL;

namespace MES.DAL
{
    static class FinalAssemblyScanDalManager
    {
        public static void CreateOrUpdate(MesContextManager db, FinalAssemblyScan finalAssemblyScan)
        {
            FinalAssemblyScan? dbFinalAssemblyScan = Get(db, finalAssemblyScan.DMC, finalAssemblyScan.ProductionOrder, finalAssemblyScan.IndexNumber);

            if (dbFinalAssemblyScan == null)
            {
                Create(db, finalAssemblyScan);
            }
            else
            {
                // Only LastUpdatedDateTime changes on the stored row; no other field of the
                // incoming scan is copied onto it.
                Update(db, dbFinalAssemblyScan);
            }
        }

        private static void Update(MesContextManager db, FinalAssemblyScan dbFinalAssemblyScan)
        {
            dbFinalAssemblyScan.LastUpdatedDateTime = DateTime.UtcNow;
        }

        private static void Create(MesContextManager db, FinalAssemblyScan finalAssemblyScan)
        {
            DateTime utcNow = DateTime.UtcNow;

            // Resetting Id to 0 lets the store assign the key, so a caller-supplied Id cannot
            // collide with an existing row.
            finalAssemblyScan.Id = 0;
            finalAssemblyScan.CreatedDateTime = utcNow;
            finalAssemblyScan.LastUpdatedDateTime = utcNow;

            // The checks run after the timestamps are set but before Add, so a scan missing any
            // key field throws and is never added.
            if (string.IsNullOrEmpty(finalAssemblyScan.DMC))
            {
                throw new Exception("DMC not set");
            }

            if (string.IsNullOrEmpty(finalAssemblyScan.ProductionOrder))
            {
                throw new Exception("ProductionOrder not set");
            }

            if (string.IsNullOrEmpty(finalAssemblyScan.IndexNumber))
            {
                throw new Exception("IndexNumber not set");
            }

            db.Add(finalAssemblyScan);
        }

        public static FinalAssemblyScan? Get(MesContextManager db, string dmc, string productionOrder, string indexNumber)
        {
            // All three keys must match exactly; FirstOrDefault yields null when nothing matches
            // and the first row when several do.
            return db.FinalAssemblyScans.Where(x => x.DMC == dmc && x.ProductionOrder == productionOrder && x.IndexNumber == indexNumber).FirstOrDefault();
        }
    }
}
