/*
 * Runs the shared StoreTests jobs through OracleDataStore and the PersistentOracle mappers on a
 * database kept in a temp file. A second OracleConnection, opened after the tables are created,
 * serves the mapper overrides, and Dispose clears the pools before deleting the file.
 * PagesWithRownum is true, so the shared paging check expects a rownum failure. The extra tests
 * cover the connection-string defaults and the Orc mapper with ? placeholders.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    /// <summary>OracleDataStore and its mappers on the Oracle client stand-in, over a SQLite file.</summary>
    public class OracleTests : StoreTests
    {
        /// <summary>
        /// Each test instance gets a fresh temp file.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        private readonly OracleConnection connection;

        private string ConnectionString => "Data Source=" + file + ";User Id=app;Password=app";

        public OracleTests()
        {
            db = new OracleDataStore(ConnectionString);
            db.Execute(PersonTable);
            db.Execute(TagTable);
            connection = new OracleConnection(ConnectionString);
            connection.Open();
        }

        protected override string ExpectedName => "ORACLE";
        protected override bool PagesWithRownum => true;
        protected override IDbContext OpenOther() => new OracleDataStore(ConnectionString);
        protected override List<Person> MapperQueryWithWhere(string where) => new PersistentOracle<Person>(connection).QueryWithWhere(where);
        protected override T MapperQuerySingle<T>(T key) => new PersistentOracle<T>(connection).QuerySingle(key);
        protected override Person MapperQuerySingleWithWhere(string where) => new PersistentOracle<Person>(connection).QuerySingleWithWhere(where);

        public override void Dispose()
        {
            // The store and the connection are closed and the pools cleared before the file can be
            // deleted.
            base.Dispose();
            connection.Dispose();
            SQLiteConnection.ClearAllPools();
            File.Delete(file);
        }

        [Fact]
        public void Connect_string_defaults_fill_only_what_is_missing()
        {
            OracleDataStore store = new OracleDataStore();
            // Keys already given are kept, such as Pooling=false. Missing ones are appended with
            // defaults: Min Pool Size 3, Max Pool Size 5 and Connection Lifetime 200. The space
            // after ';' is dropped.
            Assert.Equal("Data Source=db;Pooling=false;Min Pool Size=3;Max Pool Size=5;Connection Lifetime=200;",
                store.checkConnectStringDefault("Data Source=db; Pooling=false"));
            // "max pool size = 9" is recognised despite its case and spacing and is kept as
            // written, so no second Max Pool Size is added; Pooling gets its default true.
            Assert.Equal("Data Source=db;max pool size = 9;Pooling=true;Min Pool Size=3;Connection Lifetime=200;",
                store.checkConnectStringDefault("Data Source=db;max pool size = 9;"));
        }

        [Fact]
        public void Orc_mapper_binds_question_marks_and_inserts()
        {
            // PersistentOracleOrc inserts with or without an explicit table name, and each call
            // reports 1 row.
            PersistentOracleOrc<Person> orc = new PersistentOracleOrc<Person>(connection);
            Assert.Equal(1, orc.Insert(new Person { Id = 1, Name = "ann", Age = 30, City = "Oslo" }));
            Assert.Equal(1, orc.Insert("person", new Person { Id = 2, Name = "bob", Age = 45 }));
            // 40 and "ann" bind in order to the two ? marks; only bob matches, and his unset City
            // reads back as null.
            Person bob = Assert.Single(orc.Query("select * from person where Age > ? and Name <> ?", 40, "ann"));
            Assert.Equal(2, bob.Id);
            Assert.Null(bob.City);
        }
    }
}
