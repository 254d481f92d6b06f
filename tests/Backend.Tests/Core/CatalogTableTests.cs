using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Ex;
using Xunit;

namespace Backend.Tests.Core
{
    /// <summary>
    /// Implementing ISetIncrementUniqueId is what lets BatchInsert give each row its id from the
    /// shared counter.
    /// </summary>
    public class FolderRow : ISetIncrementUniqueId
    {
        [Key]
        public long UniqueId { get; set; }
        public string DisplayName { get; set; }
        public int ChildItemCount { get; set; }
        public bool? IsHidden { get; set; }
        public DateTime Created { get; set; }

        public void SetIncrementUniqueId(long incrementId) => UniqueId = incrementId;
    }

    /// <summary>
    /// This type has no ISetIncrementUniqueId, so it can only be inserted with the row's own key.
    /// </summary>
    public class MailboxRowWithoutId
    {
        [Key]
        public long UniqueId { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// This type is used only to show that BatchInsert throws for it.
    /// </summary>
    public class RowWithNullableInt
    {
        [Key]
        public long Id { get; set; }
        public int? Count { get; set; }
    }

    /// <summary>
    /// This is the smallest saved-counter row that can be fed back into InitIncrementPID.
    /// </summary>
    public class PidRow : IIncrementalPid
    {
        public string DbName { get; set; }
        public string DbIncrementStringValue { get; set; }
    }

    /// <summary>The reflection-based ADO CRUD of TableInformationForSqlite on a temp SQLite file (these tests share its static id cache).</summary>
    [Collection("IncrementPid")]
    public class CatalogTableTests
    {
        static CatalogTableTests()
        {
            // a plain DbContext is not in the library that holds the configuration: name it, as a program does at its start
            try { DbConfiguration.SetConfiguration(new SQLiteDbConfiguration()); }
            catch (InvalidOperationException) { } // already loaded by the library's own contexts
        }

        /// <summary>
        /// Each call makes a new temp file, so no two tests ever share a table.
        /// </summary>
        private static SQLiteConnection NewCatalog(string sql)
        {
            string file = Path.Combine(Path.GetTempPath(), "catalog-" + Guid.NewGuid().ToString("N") + ".sqlite");
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ConnectionString);
            connection.Open();
            using (var command = new SQLiteCommand(sql, connection)) command.ExecuteNonQuery();
            // The connection is returned closed, so the code under test has to open it itself.
            connection.Close();
            return connection;
        }

        /// <summary>
        /// ChildItemCount and Created are NOT NULL and must be written. IsHidden is a nullable BIT.
        /// </summary>
        private const string FolderSql = "create table FolderSync(UniqueId INTEGER PRIMARY KEY, DisplayName TEXT, ChildItemCount INT NOT NULL, IsHidden BIT, Created DATETIME NOT NULL)";

        [Fact]
        public void InsertsWithIncrementIdsQueriesUpdatesCountsAndDeletes()
        {
            // The id counter is static. Resetting it and then loading an empty saved list starts
            // it over, so the first ids are FolderStartIndex + 1 and + 2.
            TableInformationForSqlite.ResetIncrementPID();
            TableInformationForSqlite.InitIncrementPID(() => new List<IIncrementalPid>());
            var connection = NewCatalog(FolderSql);
            // Passing false leaves the connection owned by the test rather than by the context.
            var database = new DbContext(connection, false).Database;
            var rows = new List<FolderRow>
            {
                new FolderRow { DisplayName = "Inbox", ChildItemCount = 3, IsHidden = false, Created = new DateTime(2024, 1, 2) },
                new FolderRow { DisplayName = "Sent", ChildItemCount = 1, Created = new DateTime(2024, 1, 3) },
            };

            Assert.Equal(2, connection.BatchInsert("FolderSync", ExchangeTableInformation.DbName, rows));
            // Ids are handed out in list order.
            Assert.Equal(new[] { TableIncrementPid.FolderStartIndex + 1, TableIncrementPid.FolderStartIndex + 2 }, rows.Select(r => r.UniqueId));

            var read = database.Query<FolderRow>("FolderSync", ExchangeTableInformation.DbName).OrderBy(r => r.UniqueId).ToList();
            Assert.Equal(new[] { "Inbox", "Sent" }, read.Select(r => r.DisplayName));
            Assert.Equal(false, read[0].IsHidden);
            // A null bool has to stay null when read back, distinct from false.
            Assert.Null(read[1].IsHidden);
            Assert.Equal(new DateTime(2024, 1, 3), read[1].Created);

            rows[1].DisplayName = "Sent Items";
            rows[1].ChildItemCount = 7;
            // Only DisplayName is named here, so the ChildItemCount of 7 held in memory is not
            // written.
            database.BatchUpdate("FolderSync", ExchangeTableInformation.DbName, new[] { rows[1] }, new[] { "DisplayName" });
            var sent = database.Query<FolderRow>("FolderSync", ExchangeTableInformation.DbName,
                new Dictionary<string, object> { { "UniqueId", rows[1].UniqueId } }).Single();
            Assert.Equal("Sent Items", sent.DisplayName);
            Assert.Equal(1, sent.ChildItemCount); // only the named field is written

            Assert.Equal(1, database.QueryCount("FolderSync", ExchangeTableInformation.DbName,
                new Dictionary<string, object> { { "DisplayName", "Inbox" } }, typeof(FolderRow)));
            database.BatchDelete("FolderSync", ExchangeTableInformation.DbName, new[] { rows[0] });
            Assert.Equal(new[] { "Sent Items" }, database.Query<FolderRow>("FolderSync", ExchangeTableInformation.DbName).Select(r => r.DisplayName));
        }

        [Fact]
        public void IncrementIdsAreSavedAndLoadedAgain()
        {
            TableInformationForSqlite.ResetIncrementPID();
            TableInformationForSqlite.InitIncrementPID(() => new List<IIncrementalPid>());
            var connection = NewCatalog(FolderSql);
            connection.BatchInsert("FolderSync", ExchangeTableInformation.DbName, new[] { new FolderRow { DisplayName = "a" } });

            IEnumerable<IIncrementalPid> inserted = null;
            // When no saved row exists yet, the counter goes to the insert list as JSON holding
            // the last id, FolderStartIndex + 1.
            TableInformationForSqlite.UpdateIncrementPID(() => new List<IIncrementalPid>(), (insert, update) => inserted = insert.ToList());
            var saved = inserted.Single();
            Assert.Equal(ExchangeTableInformation.DbName, saved.DbName);
            Assert.Contains("\"Id\":" + (TableIncrementPid.FolderStartIndex + 1), saved.DbIncrementStringValue);

            // Loading the saved string lets the counter carry on, so the next insert gets
            // FolderStartIndex + 2.
            TableInformationForSqlite.InitIncrementPID(() => new[] { new PidRow { DbName = saved.DbName, DbIncrementStringValue = saved.DbIncrementStringValue } });
            var next = new FolderRow { DisplayName = "b" };
            connection.BatchInsert("FolderSync", ExchangeTableInformation.DbName, new[] { next });
            Assert.Equal(TableIncrementPid.FolderStartIndex + 2, next.UniqueId);

            IEnumerable<IIncrementalPid> updated = null;
            // When a saved row with the same DbName exists, that same object is updated and its
            // "[]" is overwritten with the current counter.
            var existing = new PidRow { DbName = saved.DbName, DbIncrementStringValue = "[]" };
            TableInformationForSqlite.UpdateIncrementPID(() => new[] { existing }, (insert, update) => updated = update.ToList());
            Assert.Same(existing, updated.Single());
            Assert.Contains("\"Id\":" + (TableIncrementPid.FolderStartIndex + 2), existing.DbIncrementStringValue);
        }

        [Fact]
        public void RefusesRowsItCannotMap()
        {
            TableInformationForSqlite.ResetIncrementPID();
            TableInformationForSqlite.InitIncrementPID(() => new List<IIncrementalPid>());
            var mailboxes = NewCatalog("create table MailboxSync(UniqueId INTEGER PRIMARY KEY, DisplayName TEXT)");
            // Asking for a generated id on a type without ISetIncrementUniqueId raises
            // Office365Exception. Passing false keeps the row's key of 5.
            Assert.Throws<Office365Exception>(() => mailboxes.BatchInsert("MailboxSync", ExchangeTableInformation.DbName, new[] { new MailboxRowWithoutId() }));
            Assert.Equal(1, mailboxes.BatchInsert("MailboxSync", ExchangeTableInformation.DbName, new[] { new MailboxRowWithoutId { UniqueId = 5 } }, false));

            var other = NewCatalog("create table Nullable(Id INTEGER PRIMARY KEY, Count INT)");
            // Only the fact that it throws is checked, not the exception type.
            Assert.ThrowsAny<Exception>(() => other.BatchInsert("Nullable", "x", new[] { new RowWithNullableInt() }, false));
        }
    }
}
