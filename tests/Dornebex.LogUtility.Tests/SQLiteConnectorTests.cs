/*
 * Each test gets a fresh folder holding "data.db", with an Items table and one connector that is
 * disposed with the folder. The tests cover database creation, binding values with {0}-style
 * placeholders, reading typed columns, async variants and nested transactions. They also cover
 * attaching databases, vacuum, blob import and export, and the user_version and last-insert-id
 * readings.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UtilitiesLibrary.Data.SQLiteUtilities;
using Xunit;

namespace Dornebex.LogUtility.Tests
{
    public class SQLiteConnectorTests : IDisposable
    {
        private readonly TempFolder folder = new TempFolder();
        private readonly string file;
        private readonly SQLiteConnector db;

        public SQLiteConnectorTests()
        {
            file = folder.File("data.db");
            db = new SQLiteConnector(file);
            // The declared types DATETIME, BOOL and GUID are what let the tests expect DateTime,
            // bool and Guid values back from reads.
            db.Execute("CREATE TABLE Items (Id INTEGER PRIMARY KEY, Name TEXT, CreatedAt DATETIME, Active BOOL, Code GUID, Data BLOB)");
        }

        public void Dispose()
        {
            // The connector is disposed first, so the database file is closed before its folder is
            // deleted.
            db.Dispose();
            folder.Dispose();
        }

        private int Count()
        {
            // A null condition counts every row. GetCountAsync with "" does the same.
            return db.GetCount("Items", null);
        }

        [Fact]
        public void CreateDatabaseMakesANewFileAndLeavesAnExistingOneAlone()
        {
            string created = folder.File("new.db");
            // A new file gets the given page size and application_id, and the call returns true.
            // For an existing file, it returns false and leaves every byte unchanged.
            Assert.True(SQLiteConnector.CreateDatabase(created, 4096, 77));
            using (SQLiteConnector other = new SQLiteConnector(created))
            {
                Assert.Equal(77, other.GetScalar<int>("PRAGMA application_id;"));
                Assert.Equal(4096, other.GetScalar<int>("PRAGMA page_size;"));
            }

            byte[] before = File.ReadAllBytes(file);
            Assert.False(SQLiteConnector.CreateDatabase(file, 65536, 1));
            Assert.Equal(before, File.ReadAllBytes(file));
        }

        [Fact]
        public void QueriesBindValuesAndReadTypedColumns()
        {
            Guid code = Guid.NewGuid();
            DateTime createdAt = new DateTime(2026, 3, 5, 10, 20, 30, 123, DateTimeKind.Utc);
            // Placeholders become bound parameters, so "O'Brien" needs no quoting and null is
            // stored as NULL.
            db.Execute("INSERT INTO Items(Id, Name, CreatedAt, Active, Code) VALUES({0}, {1}, {2}, {3}, {4})", 1, "O'Brien", createdAt, true, code);
            db.Execute("INSERT INTO Items(Id, Name) VALUES({0}, {1})", 2, null);

            Table table = db.Select("SELECT Id, Name, CreatedAt, Active, Code FROM Items WHERE Id = {0}", 1);
            TableRow row = Assert.Single(table.Rows);
            Assert.Equal("O'Brien", row[1]);
            Assert.Equal(createdAt, row[2]);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)row[2]).Kind);
            Assert.Equal(true, row[3]);
            Assert.Equal(code, row[4]);

            // A NULL cell reads as null, and Get falls back to its default both for a NULL value
            // and for a column that is not there. A query with no row gives a null row.
            TableRow empty = db.SelectRow("SELECT Name, CreatedAt FROM Items WHERE Id = {0}", 2);
            Assert.Null(empty[0]);
            Assert.Equal("none", empty.Get("Name", "none"));
            Assert.Equal("none", empty.Get("Missing", "none"));
            Assert.Null(db.SelectRow("SELECT * FROM Items WHERE Id = {0}", 3));

            Assert.Equal("O'Brien", db.GetScalar("SELECT Name FROM Items WHERE Id = {0}", 1));
            Assert.Equal(1L, db.GetScalar<long>("SELECT COUNT(*) FROM Items WHERE Name = {0}", "O'Brien"));
            // No matching row gives the type's default, 0.
            Assert.Equal(0, db.GetScalar<int>("SELECT Id FROM Items WHERE Id = {0}", 99));
            Assert.Equal(1, db.GetCount("Items", "Id > {0}", 1));
            Assert.Equal(2, Count());
            Assert.True(db.Exists("SELECT * FROM Items WHERE Name = {0}", "O'Brien"));
            Assert.False(db.Exists("SELECT * FROM Items WHERE Name = {0}", "Nobody"));

            // Setting "@name" twice keeps the last value, since the Query indexer replaces an
            // existing entry. Execute returns 1, the number of rows changed.
            Query query = db.GetCommand("UPDATE Items SET Name = @name WHERE Id = @id");
            query["@name"] = "first";
            query["@id"] = 1;
            query["@name"] = "replaced";
            Assert.Equal(1, db.Execute(query));
            Assert.Equal("replaced", db.GetScalar<string>("SELECT Name FROM Items WHERE Id = 1"));
        }

        [Fact]
        public void BindingFollowsTheConnectorsGuidAndDateSettings()
        {
            Guid code = Guid.NewGuid();
            DateTime local = new DateTime(2026, 3, 5, 10, 20, 30, 123, DateTimeKind.Local);
            // With BinaryGuid set, the Guid is stored as a 16-byte blob. With precision 0, the
            // time has no fraction and is turned to UTC first, as the connector's default
            // DateTimeKind is Utc here.
            db.BinaryGuid = true;
            db.DateTimePrecision = 0;
            db.Execute("INSERT INTO Items(Id, CreatedAt, Code) VALUES(1, {0}, {1})", local, code);

            Assert.Equal(local.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), db.GetScalar<string>("SELECT CAST(CreatedAt AS TEXT) FROM Items"));
            Assert.Equal("blob", db.GetScalar<string>("SELECT typeof(Code) FROM Items"));
            Assert.Equal(code, db.SelectRow("SELECT Code FROM Items").Get("Code", Guid.Empty));

            // With Local kind, there is no conversion, and precision 3 adds ".fff", giving
            // "2026-03-05 10:20:30.123".
            db.DateTimeKind = DateTimeKind.Local;
            db.DateTimePrecision = 3;
            db.Execute("UPDATE Items SET CreatedAt = {0}", local);
            Assert.Equal("2026-03-05 10:20:30.123", db.GetScalar<string>("SELECT CAST(CreatedAt AS TEXT) FROM Items"));
        }

        [Fact]
        public async Task AsyncTwinsGiveTheSameResults()
        {
            Assert.Equal(1, await db.ExecuteAsync("INSERT INTO Items(Id, Name) VALUES({0}, {1})", 1, "a"));
            await db.ExecuteAsync("INSERT INTO Items(Id, Name) VALUES({0}, {1})", 2, "b");

            Assert.Equal(new[] { "a", "b" }, (await db.SelectAsync("SELECT Name FROM Items ORDER BY Id")).Rows.Select(r => r.Get("Name", "")));
            Assert.Equal("b", (await db.SelectRowAsync("SELECT Name FROM Items WHERE Id = {0}", 2)).Get("Name", ""));
            Assert.Null(await db.SelectRowAsync("SELECT Name FROM Items WHERE Id = {0}", 3));
            Assert.Equal(2L, await db.GetScalarAsync<long>("SELECT MAX(Id) FROM Items"));
            Assert.Equal(2, await db.GetCountAsync("Items", ""));
            Assert.Equal(1, await db.GetCountAsync("Items", "Name = {0}", "a"));
            Assert.True(await db.ExistsAsync("SELECT * FROM Items WHERE Name = {0}", "b"));
        }

        [Fact]
        public void NestedTransactionsAreSavepointsAndDisposeRollsBack()
        {
            // Ending a transaction when none is open throws.
            Assert.Throws<Exception>(() => db.EndTransaction(true));

            // The outer transaction inserts 1. The first nested one inserts 2 and is rolled back,
            // and the second inserts 3 and is kept. The outer commit leaves ids 1 and 3.
            db.BeginTransaction();
            db.Execute("INSERT INTO Items(Id) VALUES(1)");
            db.BeginTransaction();
            db.Execute("INSERT INTO Items(Id) VALUES(2)");
            db.EndTransaction(false);
            db.BeginTransaction();
            db.Execute("INSERT INTO Items(Id) VALUES(3)");
            db.EndTransaction(true);
            db.EndTransaction(true);
            Assert.Equal(new long[] { 1, 3 }, db.Select("SELECT Id FROM Items ORDER BY Id").Rows.Select(r => (long)r[0]));

            // Disposing a connector with open nested transactions rolls them back, so row 4 never
            // appears and the count stays 2.
            using (SQLiteConnector other = new SQLiteConnector(file))
            {
                other.BeginTransaction();
                other.BeginTransaction();
                other.Execute("INSERT INTO Items(Id) VALUES(4)");
            }
            Assert.Equal(2, Count());
        }

        [Fact]
        public void AttachDatabaseRefusesBadAliasesMissingFilesAndAliasesInUse()
        {
            string second = folder.File("second.db");
            using (SQLiteConnector other = new SQLiteConnector(second))
            {
                other.Execute("CREATE TABLE Extra (Value TEXT); INSERT INTO Extra VALUES('x');");
            }

            // Reusing the alias "other", an alias with a hyphen or a space, or a missing file all
            // return false. After a detach, the same alias can be attached again.
            Assert.True(db.AttachDatabase(second, "other"));
            Assert.Equal("x", db.GetScalar<string>("SELECT Value FROM other.Extra"));
            Assert.False(db.AttachDatabase(file, "other"));
            Assert.False(db.AttachDatabase(second, "bad-alias"));
            Assert.False(db.AttachDatabase(folder.File("missing.db"), "missing"));

            Assert.True(db.DetachDatabase("other"));
            Assert.False(db.DetachDatabase("bad alias"));
            Assert.True(db.AttachDatabase(second, "other"));
        }

        [Fact]
        public void VacuumRefusesInsideATransaction()
        {
            // VACUUM cannot run inside a transaction, so the call returns false until the
            // transaction ends.
            db.BeginTransaction();
            Assert.False(db.Vacuum());
            db.EndTransaction(true);
            Assert.True(db.Vacuum());
        }

        [Fact]
        public void BlobsImportAndExportThroughFilesAndStreams()
        {
            // The 40,000 bytes are larger than one page. The target sits in an "out" subfolder
            // that does not exist yet, which the export must create.
            byte[] content = Enumerable.Range(0, 40000).Select(i => (byte)(i % 251)).ToArray();
            string source = folder.File("source.bin");
            string target = folder.File("out/target.bin");
            File.WriteAllBytes(source, content);
            db.Execute("INSERT INTO Items(Id) VALUES(1), (2)");

            Assert.True(db.ImportBlob(source, "Items", "Data", "Id", 1));
            Assert.True(db.ExportBlob(target, "Items", "Data", "Id", 1));
            Assert.Equal(content, File.ReadAllBytes(target));

            // A stream import sizes the blob to the stream's 3 bytes.
            Assert.True(db.ImportBlob(new MemoryStream(new byte[] { 1, 2, 3 }), "Items", "Data", "Id", 2));
            using (SQLiteBlob blob = db.GetSQLiteBlob("Items", "Data", "Id", 2, true))
            {
                Assert.Equal(3, blob.GetCount());
            }

            // A missing source file returns false. A NULL column gives no blob, and exporting it
            // returns false without creating the target file.
            Assert.False(db.ImportBlob(folder.File("missing.bin"), "Items", "Data", "Id", 1));
            db.Execute("UPDATE Items SET Data = NULL WHERE Id = 1");
            Assert.Null(db.GetSQLiteBlob("Items", "Data", "Id", 1, true));
            Assert.False(db.ExportBlob(target, "Items", "Data", "Id", 1));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void FileFactsReadTheConnection()
        {
            // UserVersion reads back the value just written. The last insert id equals the
            // explicit id 41.
            db.UserVersion = 12;
            Assert.Equal(12, db.UserVersion);

            db.Execute("INSERT INTO Items(Id) VALUES(41)");
            Assert.Equal(41, db.GetLastInsertId());
        }
    }
}
