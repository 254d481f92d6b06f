// Stand-in for the SQLite.CodeFirst library: an EF6 database initializer that creates a SQLite database
// (its tables, primary keys and indexes) from the model that a DbModelBuilder builds, when the file is new or empty.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Annotations;
using System.IO;
using System.Linq;
using System.Text;

namespace SQLite.CodeFirst
{
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        private const string IndexAnnotationName = "http://schemas.microsoft.com/ado/2013/11/edm/customannotation:Index";
        private readonly DbModelBuilder _modelBuilder;
        private readonly bool _nullByteFileMeansNotExisting;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
            : this(modelBuilder, false)
        {
        }

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
        {
            _modelBuilder = modelBuilder;
            _nullByteFileMeansNotExisting = nullByteFileMeansNotExisting;
        }

        public virtual void InitializeDatabase(TContext context)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = context.Database.Connection.ConnectionString };
            string file = builder.ContainsKey("data source") ? (string)builder["data source"] : null;
            // a file SQLite has only opened is empty: it holds no table yet
            if (file != null && File.Exists(file) && new FileInfo(file).Length > 0)
            {
                return;
            }

            EdmModel store = _modelBuilder.Build(context.Database.Connection).StoreModel;
            foreach (var sql in store.Container.EntitySets.SelectMany(CreateTableAndIndexes))
            {
                context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, sql);
            }
        }

        private static IEnumerable<string> CreateTableAndIndexes(EntitySet set)
        {
            var type = set.ElementType;
            var keys = type.KeyProperties;
            // a single integer key, or one the database generates, is SQLite's row id ("INTEGER PRIMARY KEY")
            bool rowIdKey = keys.Count == 1 && (keys[0].TypeName == "integer" || keys[0].IsStoreGeneratedIdentity);
            var columns = type.Properties.Select(p => rowIdKey && p.Name == keys[0].Name
                ? string.Format("[{0}] INTEGER PRIMARY KEY", p.Name)
                : string.Format("[{0}] {1}{2}", p.Name, p.TypeName, p.Nullable ? "" : " NOT NULL")).ToList();
            if (!rowIdKey && keys.Count > 0)
            {
                columns.Add(string.Format("PRIMARY KEY({0})", string.Join(", ", keys.Select(k => "[" + k.Name + "]"))));
            }
            yield return string.Format("CREATE TABLE [{0}] ({1})", set.Table, string.Join(", ", columns));

            // [Index] attributes: one index per name, its columns in their order
            var indexes = type.Properties
                .SelectMany(p => p.MetadataProperties.Where(m => m.Name == IndexAnnotationName)
                    .SelectMany(m => ((IndexAnnotation)m.Value).Indexes)
                    .Select(index => new { Column = p.Name, Index = index }))
                .GroupBy(i => i.Index.Name ?? "IX_" + i.Column);
            foreach (var index in indexes)
            {
                var sql = new StringBuilder(index.Any(i => i.Index.IsUnique) ? "CREATE UNIQUE INDEX" : "CREATE INDEX");
                sql.AppendFormat(" [{0}_{1}] ON [{0}] ({2})", set.Table, index.Key,
                    string.Join(", ", index.OrderBy(i => i.Index.Order).Select(i => "[" + i.Column + "]")));
                yield return sql.ToString();
            }
        }
    }
}
