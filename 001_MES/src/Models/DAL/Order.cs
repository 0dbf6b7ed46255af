/*
 * Stores one machine's order with its number, creation time and JSON data, plus a Finished flag
 * with a nullable time and JSON.
 */
using System;

namespace MES.Models.DAL
{
    public class Order : IMachineSpecificEntity
    {
        public int Id { get; set; }
        public int MachineId { get; set; }

        public string OrderNumber { get; set; }

        public DateTime CreatedDateTime { get; set; }

        public required string DataJson { get; set; }

        public bool Finished { get; set; }

        public DateTime? FinishedDateTime { get; set; }
        public required string? FinishedDataJson { get; set; }
    }
}
