/*
 * Records one pallet outfeed for a machine; PalletID, QuantityWeldedValves, VariantName and
 * OrderNumber are required when the object is created.
 */
using System;

namespace MES.Models.DAL
{
    public class PalletOutfeed : IMachineSpecificEntity
    {
        public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public required string PalletID { get; set; }
        public required int QuantityWeldedValves { get; set; }
        public required string VariantName { get; set; }
        public required string OrderNumber { get; set; }
    }
}
