/*
 * Keeps recipes as versioned rows per index name: creation starts at version 1, and an update adds
 * a new row instead of changing the old one.
 */
namespace MES.DAL
{
    using MES.Models.DAL;
    using System;
    using System.Linq;

    internal static class RecipeDalManager
    {
            public static void Create(
            MesContextManager db,
            Recipe recipe)
        {
            recipe.Id = 0;
            recipe.CreatedDateTime = DateTime.UtcNow;
            recipe.Version = 1;

            db.Add(recipe);
        }

        public static Recipe Update(
            MesContextManager db,
            string indexName,
            string data)
        {
            // GetLatest queries the database, so recipes that are added but unsaved are not seen;
            // save between updates of one index name, or both get the same version and the unique
            // index rejects the second.
            var current = GetLatest(db, indexName);
            if (current == null)
            {
                return null;
            }

            var recipe = current.Clone();
            recipe.Id = 0;
            recipe.CreatedDateTime = DateTime.UtcNow;
            // A latest version of 3 gives a new row with version 4 that holds the new data.
            recipe.Version = current.Version + 1;
            recipe.DataJson = data;

            db.Add(recipe);

            return recipe;
        }

        public static Recipe GetLatest(MesContextManager db, string indexName)
            => db.Recipes.Where(x => x.IndexName == indexName).OrderByDescending(x => x.Version).FirstOrDefault();
    }
}
