/*
 * Stores one final assembly scan for a machine: its DMC, index number, production order, and
 * creation and last-update times.
 */
using System;

namespace MES.Models.DAL
{
    public class FinalAssemblyScan : IMachineSpecificEntity
    {
        public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime LastUpdatedDateTime { get; set; }
        public string DMC { get; set; }
        public string IndexNumber { get; set; }
        public string ProductionOrder { get; set; }
    }
}
