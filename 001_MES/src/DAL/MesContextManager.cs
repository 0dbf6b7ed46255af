/*
 * Wraps a MesContext so that every read and write is limited to the id that the machine context's
 * GetWorkForId returns. Reads go through filtered queries and writes stamp that id before
 * tracking. SaveChanges, Migrate and Dispose pass straight to the wrapped context, which this
 * object owns.
 */
namespace MES.DAL
{
    using MES.Models;
    using MES.Models.DAL;
    using Microsoft.EntityFrameworkCore;
    using OpcUA.Common;
    using System;
    using System.Linq;

    /// <summary>
    /// Takes care of making all calls specific to current machine
    /// Fetches current machine ID from the app config.
    /// </summary>
    public class MesContextManager : IDisposable
    {
        private readonly MachineContext _machineContext;
        private readonly MesContext _db;

        /// <summary>For the database itself (Migrate), with no machine to scope rows by.</summary>
        public MesContextManager() : this(null!)
        {
        }

        public MesContextManager(MachineContext machineContext)
        {
            _machineContext = machineContext;

#pragma warning disable CS0618 // the contexts are to be made here only
            // An empty or missing DatabasePath selects the SQL Server context; otherwise
            // SqlLiteMesContext is used.
            _db = string.IsNullOrEmpty(MESConfig.Global?.DatabasePath) ? new MesContext() : new SqlLiteMesContext();
#pragma warning restore CS0618
        }

        /// <summary>
        /// The filter is built on every access, so each query sees only rows with the current
        /// work-for id.
        /// </summary>
        public IQueryable<FinalAssemblyScan> FinalAssemblyScans =>
            _db.FinalAssemblyScans.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

        public IQueryable<Order> Orders =>
            _db.Orders.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

        public IQueryable<PalletInfeed> PalletInFeeds =>
            _db.PalletInFeeds.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

        public IQueryable<PalletOutfeed> PalletOutFeeds =>
            _db.PalletOutFeeds.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

        public IQueryable<Recipe> Recipes =>
            _db.Recipes.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

        public IQueryable<ProcessData> ProcessDatas =>
            _db.ProcessDatas.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());

        public IQueryable<Stem> Stems =>
            _db.Stems.Where(x => x.MachineId == _machineContext.Config.GetWorkForId());
        public void Add(FinalAssemblyScan model)
        {
            AddMachineEntity(_db.FinalAssemblyScans, model);
        }
        public void Add(Order model)
        {
            AddMachineEntity(_db.Orders, model);
        }
        public void Add(PalletInfeed model)
        {
            AddMachineEntity(_db.PalletInFeeds, model);
        }
        public void Add(PalletOutfeed model)
        {
            AddMachineEntity(_db.PalletOutFeeds, model);
        }
        public void Add(Recipe model)
        {
            AddMachineEntity(_db.Recipes, model);
        }
        public void Add(ProcessData model)
        {
            AddMachineEntity(_db.ProcessDatas, model);
        }
        public void Add(Stem model)
        {
            AddMachineEntity(_db.Stems, model);
        }

        /// <summary>
        /// Writes all staged adds in one call and returns the number of state entries written, as
        /// Entity Framework reports it.
        /// </summary>
        public int SaveChanges()
        {
            return _db.SaveChanges();
        }

        public void Migrate()
        {
            // Applies pending migrations to the database and does not use the machine context.
            _db.Database.Migrate();
        }

        /// <summary>
        /// Overwrites any MachineId already on the model, so rows staged through this manager
        /// always belong to the current machine.
        /// </summary>
        private void AddMachineEntity<TEntity>(DbSet<TEntity> dbSet, TEntity model) where TEntity : class, IMachineSpecificEntity
        {
            model.MachineId = _machineContext.Config.GetWorkForId();
            dbSet.Add(model);
        }

        /// <summary>
        /// Disposing ends the context, so queries from the properties must be enumerated before
        /// this call.
        /// </summary>
        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
