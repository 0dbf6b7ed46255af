/*
 * Stages an infeed pallet record with a database-generated key and a UTC creation time; the caller
 * must save.
 */
namespace MES.DAL
{
    using MES.Models.DAL;
    using System;

    internal static class PalletInFeedDalManager
    {
        public static void Create(
            MesContextManager db,
            PalletInfeed pallet)
        {
            pallet.Id = 0;
            pallet.CreatedDateTime = DateTime.UtcNow;
            db.Add(pallet);
        }
    }
}
