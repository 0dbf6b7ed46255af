/*
 * Entity Framework row for a versioned recipe: a JSON payload tied to a machine and an index name,
 * with a database-assigned identity key and an internal copy method.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection.Emit;
using System.Text.Json;

namespace MES.Models.DAL
{
    public class Recipe : IMachineSpecificEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public int MachineId { get; set; }
        public int Version { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public required string IndexName { get; set; }
        public required string DataJson { get; set; }

        /// <summary>
        /// Copies all six properties into a new Recipe, Id included, so the copy carries the
        /// source's key; the strings are shared, which is harmless because strings are immutable.
        /// </summary>
        internal Recipe Clone() {
            return new Recipe()
            {
                Id = this.Id,
                MachineId = this.MachineId,
                Version = this.Version,
                CreatedDateTime = this.CreatedDateTime,
                IndexName = this.IndexName,
                DataJson = this.DataJson,
            };
        }

    }
}
