/*
 * Runs the shared StoreTests jobs against SqliteDataStore and SqlitePersistent on a temp database
 * file. One open SQLiteConnection is shared by the store and the mappers, and OpenOther opens a
 * second store on the same file to check committed rows. Dispose clears the pools so the file can
 * be deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    public class SqliteTests : StoreTests
    {
        /// <summary>
        /// Each test instance gets a fresh temp file.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        private readonly SQLiteConnection connection;

        public SqliteTests()
        {
            connection = new SQLiteConnection("Data Source=" + file);
            connection.Open();
            db = new SqliteDataStore(connection);
            db.Execute(PersonTable);
            db.Execute(TagTable);
        }

        protected override string ExpectedName => "SQLITE";
        protected override IDbContext OpenOther() => new SqliteDataStore("Data Source=" + file);
        protected override List<Person> MapperQueryWithWhere(string where) => new SqlitePersistent<Person>(connection).QueryWithWhere(where);
        protected override T MapperQuerySingle<T>(T key) => new SqlitePersistent<T>(connection).QuerySingle(key);
        protected override Person MapperQuerySingleWithWhere(string where) => new SqlitePersistent<Person>(connection).QuerySingleWithWhere(where);

        public override void Dispose()
        {
            base.Dispose();
            // Pooled handles must be released before File.Delete can remove the file.
            SQLiteConnection.ClearAllPools();
            File.Delete(file);
        }

        [Fact]
        public void Example_path_inserts_and_reads_back()
        {
            // This store opens its own connection from the string, and using closes it before the
            // shared Dispose runs.
            using (SqliteDataStore store = new SqliteDataStore("Data Source=" + file))
            {
                store.Insert(new Person { Id = 7, Name = "eve", Age = 28 });
                // With no SQL given, Query<Person>() reads the whole table.
                Assert.Equal("eve", Assert.Single(store.Query<Person>()).Name);
            }
        }

        [Fact]
        public void Stored_procedures_are_refused_by_sqlite()
        {
            // The SQLite store refuses stored procedure calls with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => db.CallStoreProcedure("p", new object[] { 1 }, new[] { "o" }));
        }
    }
}
