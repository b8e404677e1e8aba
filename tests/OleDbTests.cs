/*
 * Runs the shared StoreTests jobs through OleDbDataStore and Persistent<T> on a database in a temp
 * file, which is deleted on Dispose. The store opens from the connection string and creates the
 * tables, and a separate OleDbConnection serves the mapper overrides. PagesWithRownum is true, so
 * the shared paging check expects a failure that mentions rownum.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    /// <summary>OleDbDataStore and Persistent&lt;T&gt; on the OLE DB stand-in, over a SQLite file.</summary>
    public class OleDbTests : StoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty file.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        private readonly OleDbConnection connection;

        private string ConnectionString => "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + file;

        public OleDbTests()
        {
            db = new OleDbDataStore(ConnectionString);
            db.Execute(PersonTable);
            db.Execute(TagTable);
            connection = new OleDbConnection(ConnectionString);
            connection.Open();
        }

        protected override string ExpectedName => "OLEDB";
        protected override bool PagesWithRownum => true;
        protected override IDbContext OpenOther() => new OleDbDataStore(ConnectionString);
        protected override List<Person> MapperQueryWithWhere(string where) => new Persistent<Person>(connection).QueryWithWhere(where);
        protected override T MapperQuerySingle<T>(T key) => new Persistent<T>(connection).QuerySingle(key);
        protected override Person MapperQuerySingleWithWhere(string where) => new Persistent<Person>(connection).QuerySingleWithWhere(where);

        public override void Dispose()
        {
            // The store and the connection are closed first, then ClearAllPools releases pooled
            // handles so that File.Delete can remove the file.
            base.Dispose();
            connection.Dispose();
            SQLiteConnection.ClearAllPools();
            File.Delete(file);
        }

        [Fact]
        public void Setting_the_connection_string_reopens()
        {
            // The parameterless constructor followed by setting ConnectionString is enough to
            // open; a count of 0 shows the table can be reached.
            OleDbDataStore store = new OleDbDataStore();
            store.ConnectionString = ConnectionString;
            using (store)
            {
                Assert.Equal(0, Convert.ToInt32(store.QueryScalar("select count(*) from person")));
            }
        }

        [Fact]
        public void Db2Schema_sends_set_current_schema()
        {
            OleDbDataStore store = (OleDbDataStore)db;
            // Setting Db2Schema sends the schema statement at once; the engine rejects it, and the
            // error naming "SET" shows the statement was sent.
            Assert.Contains("\"SET\"", Assert.Throws<SQLiteException>(() => store.Db2Schema = "APP").Message);
        }
    }
}
