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
            var now = DateTime.UtcNow;

            processData.Id = 0;
            processData.CreatedDateTime = now;

            db.Add(processData);
        }
        
        public static ProcessData GetByStemRfId(MesContextManager db, string stemRfId)
            => db.ProcessDatas.Where(x => x.StemRfId == stemRfId).FirstOrDefault();
    }
}
