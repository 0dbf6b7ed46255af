/*
 * Records one pallet infeed for a machine: PalletID, number of unloaded parts and creation time.
 */
using System;

namespace MES.Models.DAL
{
    public class PalletInfeed : IMachineSpecificEntity
    {
        public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }

        public required string PalletID { get; set; }
        public required int AmountOfUnloadedParts { get; set; }
    }
}
