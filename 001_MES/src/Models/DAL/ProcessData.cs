/*
 * Entity Framework row storing one JSON payload of process data for a machine and a stem RFID,
 * with a database-assigned identity key.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection.Emit;
using System.Text.Json;

namespace MES.Models.DAL
{
    public class ProcessData : IMachineSpecificEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        /// <summary>
        /// Both strings are required, so object initializers must set them.
        /// </summary>
        public required string StemRfId { get; set; }
        public required string DataJson { get; set; }
    }
}
