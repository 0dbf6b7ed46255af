/*
 * Entity Framework row for a stem on a machine, keyed by a database-assigned identity.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MES.Models.DAL
{
    public class Stem : IMachineSpecificEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public int MachineId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        /// <summary>
        /// These three strings are nullable and not required, so a Stem can be built without them.
        /// </summary>
        public string? DMC { get; set; }
        public string? IndexNumber { get; set; }
        public string? ProductionOrder { get; set; }


    }
}
