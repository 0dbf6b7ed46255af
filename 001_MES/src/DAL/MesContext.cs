/*
 * An Entity Framework Core context that takes its SQL Server connection from the global
 * configuration and maps seven entity types. Each entity gets a key, length and required rules,
 * and indexes that begin with MachineId, so uniqueness and lookups apply per machine.
 * MesContextManager adds the MachineId filter on reads and sets the value on writes. After
 * mapping, cascading deletes are switched to restrict.
 */
namespace MES.DAL
{
    using Microsoft.EntityFrameworkCore;
    using MES.Models;
    using MES.Models.DAL;
    using OpcUA.Common;
    using System;
    using System.Linq;

    /// <summary>
    /// The DbContext for the MES database.
    /// ATTENTION: do not use this class directly as it contains all machines, use the MesContextManager instead!
    /// </summary>
    public class MesContext : DbContext
    {
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600, the maximum length of each JSON column.
        /// </summary>
        private const int JSON_PAYLOAD_SIZE = 100 * 1024 * 1024;

#pragma warning disable
        /// <summary>
        /// Marking these sets obsolete raises a compiler warning wherever they are used directly,
        /// because they are not filtered by machine.
        /// </summary>
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<FinalAssemblyScan> FinalAssemblyScans { get; set; }
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<Order> Orders { get; set; }
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<PalletInfeed> PalletInFeeds { get; set; }
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<PalletOutfeed> PalletOutFeeds { get; set; }
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<Recipe> Recipes { get; set; }
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<ProcessData> ProcessDatas { get; set; }
        [Obsolete("Need to use method to get MachineId")]
        public DbSet<Stem> Stems { get; set; }

        /// <summary>
        /// The constructor is also marked obsolete, so new contexts are made in MesContextManager,
        /// which suppresses that warning.
        /// </summary>
        [Obsolete("Need to use MesContextManager")]
        public MesContext()
        {
        }
#pragma warning restore

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // With no SQL Server section, SQL Server is chosen without a connection string and the
            // method returns before the base call.
            var sqlSettings = MESConfig.Global?.SqlServer;
            if (sqlSettings == null)
            {
                optionsBuilder.UseSqlServer();
                return;
            }

            // sqlSettings is a nullable value, so .Value is read only after the null check.
            optionsBuilder.UseSqlServer(sqlSettings.Value.CreateConnectionString());

            base.OnConfiguring(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<FinalAssemblyScan>(entity =>
            {
                entity.HasKey(x => x.Id);

                entity.Property(x => x.DMC)
                    .HasMaxLength(50)
                    .IsRequired();
                entity.Property(x => x.ProductionOrder)
                    .HasMaxLength(50)
                    .IsRequired();
                entity.Property(x => x.IndexNumber)
                    .HasMaxLength(50)
                    .IsRequired();

                // This index is not unique despite the UX_ prefix; several scans on one machine
                // may share a DMC and production order.
                entity.HasIndex(x => new { x.MachineId, x.DMC, x.ProductionOrder })
                    .HasDatabaseName("UX_FinalAssemblyScan_DMC_ProductionOrder")
                    .IsUnique(false);
                // Serves lookups by production order alone, without the machine id.
                entity.HasIndex(x => new { x.ProductionOrder })
                    .HasDatabaseName("UX_FinalAssemblyScan_ProductionOrder")
                    .IsUnique(false);
            });
            modelBuilder.Entity<Order>(entity =>
            {
                entity.HasKey(x => x.Id);

                // DataJson is required, while FinishedDataJson may stay null, as it does for test
                // orders.
                entity.Property(x => x.DataJson)
                    .HasMaxLength(JSON_PAYLOAD_SIZE)
                    .IsRequired();
                entity.Property(x => x.FinishedDataJson)
                    .HasMaxLength(JSON_PAYLOAD_SIZE);
                entity.Property(x => x.OrderNumber)
                    .HasMaxLength(50)
                    .IsRequired();

                // An order number may appear once per machine; the same number on two machines is
                // allowed.
                entity.HasIndex(x => new { x.MachineId, x.OrderNumber })
                    .HasDatabaseName("UX_Order_OrderNumber")
                    .IsUnique();
                entity.HasIndex(x => new { x.MachineId, x.Finished, x.Id })
                    .HasDatabaseName("UX_Order_Finished_Id");
            });
            modelBuilder.Entity<PalletInfeed>(entity =>
            {
                entity.HasKey(x => x.Id);

                entity.Property(x => x.PalletID)
                    .HasMaxLength(50)
                    .IsRequired();

                // Not unique, so one pallet can be recorded many times, with its rows kept in
                // order of creation time inside the index.
                entity.HasIndex(x => new { x.MachineId, x.PalletID, x.CreatedDateTime })
                    .HasDatabaseName("IX_PalletInfeed_PalletID_CreatedDateTime");
            });
            modelBuilder.Entity<PalletOutfeed>(entity =>
            {
                entity.HasKey(x => x.Id);

                entity.Property(x => x.OrderNumber)
                    .HasMaxLength(50)
                    .IsRequired();
                entity.Property(x => x.VariantName)
                    .HasMaxLength(250)
                    .IsRequired();

                entity.HasIndex(x => new { x.MachineId, x.PalletID, x.CreatedDateTime })
                    .HasDatabaseName("IX_PalletOutfeed_PalletID_CreatedDateTime");
            });
            modelBuilder.Entity<Recipe>(entity =>
            {
                entity.HasKey(x => x.Id);

                entity.Property(x => x.IndexName)
                    .HasMaxLength(50)
                    .IsRequired();
                entity.Property(x => x.DataJson)
                    .HasMaxLength(JSON_PAYLOAD_SIZE)
                    .IsRequired();

                // Allows one row per version of an index name per machine, which
                // RecipeDalManager.Update relies on when it adds the next version.
                entity.HasIndex(x => new
                {
                    x.MachineId,
                    x.IndexName,
                    x.Version
                })
                    .HasDatabaseName("UX_Recipe_IndexName_Version")
                    .IsUnique();
            });
            modelBuilder.Entity<ProcessData>(entity =>
            {
                entity.HasKey(x => x.Id);

                entity.Property(x => x.DataJson)
                    .HasMaxLength(JSON_PAYLOAD_SIZE)
                    .IsRequired();
                entity.Property(x => x.StemRfId)
                    .HasMaxLength(50)
                    .IsRequired();

                entity.HasIndex(x => new { x.MachineId, x.StemRfId })
                    .HasDatabaseName("UX_StemRfId")
                    .IsUnique(false);
            });
            modelBuilder.Entity<Stem>(entity =>
            {
                entity.HasKey(x => x.Id);

                entity.Property(x => x.DMC)
                    .HasMaxLength(50)
                    .IsRequired();
                entity.Property(x => x.ProductionOrder)
                    .HasMaxLength(50)
                    .IsRequired();
                entity.Property(x => x.IndexNumber)
                    .HasMaxLength(50)
                    .IsRequired();

                // A DMC identifies one stem per machine, so GetByDMC finds at most one.
                entity.HasIndex(x => new { x.MachineId, x.DMC })
                    .HasDatabaseName("UX_Stem_DMC")
                    .IsUnique(true);
            });

            // Runs after every entity is configured, so it sees all foreign keys known by then.
            DisableCascadeDelete(modelBuilder);

            base.OnModelCreating(modelBuilder);
        }

        // There is no cascading delete from model as this would be detected as a data loss!
        private void DisableCascadeDelete(ModelBuilder modelBuilder)
        {
            // Ownership links are left as they are, since owned types are stored as part of their
            // owner.
            foreach (var fk in modelBuilder.Model
                                 .GetEntityTypes()
                                 .SelectMany(t => t.GetForeignKeys())
                                 .Where(fk => !fk.IsOwnership && fk.DeleteBehavior == DeleteBehavior.Cascade))
            {
                // With Restrict, deleting a row that still has dependents fails instead of
                // removing them.
                fk.DeleteBehavior = DeleteBehavior.Restrict;
            }
        }
    }
}
