/*
 * Stages process data records and finds one by stem RF id, returning null when none matches.
 */
namespace MES.DAL
{
    using MES.Models.DAL;
    using System;
    using System.Linq;

    internal static class ProcessDataDalManager
    {
        public static void Create(
            MesContextManager db,
            ProcessData processData)
        {
            processData.Id = 0;
            processData.CreatedDateTime = DateTime.UtcNow;

            db.Add(processData);
        }
        
        /// <summary>
        /// The (MachineId, StemRfId) index is not unique, so several rows can share an id and this
        /// returns one of them.
        /// </summary>
        public static ProcessData GetByStemRfId(MesContextManager db, string stemRfId)
            => db.ProcessDatas.Where(x => x.StemRfId == stemRfId).FirstOrDefault();
    }
}
