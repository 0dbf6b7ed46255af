/*
 * Stages stems after checking that the three identifying strings are present, finds a stem by DMC,
 * and can stage a run of numbered test stems.
 */
namespace MES.DAL
{
    using MES.Models.DAL;
    using System;
    using System.Linq;

    public static class StemDalManager
    {
        public static void CreateFakeData(MesContextManager db, int startIndexNumber, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Start 5 and count 2 stage IndexNumber "5" and "6", DMC-5 and DMC-6, PO-5 and
                // PO-6; this path skips Create, so no check runs and CreatedDateTime is not set
                // here.
                db.Add(new Stem()
                {
                    IndexNumber = (startIndexNumber + i).ToString(),
                    DMC = $"DMC-{startIndexNumber + i}",
                    ProductionOrder = $"PO-{startIndexNumber + i}"
                });
            }
        }

        public static void Create(MesContextManager db, Stem stem)
        {
            stem.Id = 0;
            stem.CreatedDateTime = DateTime.UtcNow;

            // Each check throws before Add, so an invalid stem is never staged.
            if (string.IsNullOrEmpty(stem.DMC)) throw new Exception("DMC not set");
            if (string.IsNullOrEmpty(stem.ProductionOrder)) throw new Exception("ProductionOrder not set");
            if (string.IsNullOrEmpty(stem.IndexNumber)) throw new Exception("IndexNumber not set");

            db.Add(stem);
        }

        /// <summary>
        /// Returns null if no stem matches; the unique (MachineId, DMC) index allows at most one
        /// per machine.
        /// </summary>
        public static Stem GetByDMC(MesContextManager db, string dmc)
            => db.Stems.Where(x => x.DMC == dmc).FirstOrDefault();
    }
}
