/*
 * SQLite-backed MesContext whose connection string uses the global config's DatabasePath, falling
 * back to a fixed local file when the config or the path is null.
 */
using Microsoft.EntityFrameworkCore;

namespace MES.DAL
{
    public class SqlLiteMesContext : MesContext
    {
        [Obsolete("Need to use MesContextManager")]
        public SqlLiteMesContext() : base()
        {

        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            _ = optionsBuilder.UseSqlite($"Data Source={MESConfig.Global?.DatabasePath ?? @"c:\MES\db.sqlite"}");
        }
    }
}
