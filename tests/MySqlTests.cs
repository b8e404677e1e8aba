/*
 * Runs the shared StoreTests jobs against a MySQL server through MySqlDataStore and
 * MySqlPersistent. The connection string comes from an environment variable, with a local default.
 * The constructor opens one connection, hands it to the store and to every mapper the overrides
 * create, and drops and recreates the person and tag tables so each test starts empty. The two
 * extra tests cover paging and enum reads in the mapper, and stored procedures with in and out
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    /// <summary>
    /// MySqlDataStore and MySqlPersistent&lt;T&gt; against the MariaDB server on this machine; the
    /// connection string comes from PERSISTENT_MYSQL.
    /// </summary>
    public class MySqlTests : StoreTests
    {
        private static readonly string ConnectionString = Environment.GetEnvironmentVariable("PERSISTENT_MYSQL")
            ?? "Server=localhost;Database=persistent_test;Uid=persistent;Pwd=persistent";

        /// <summary>
        /// One open connection is shared by db and the mappers, so the mappers see rows inserted
        /// through db without a commit.
        /// </summary>
        private readonly MySqlConnection connection;

        public MySqlTests()
        {
            connection = new MySqlConnection(ConnectionString);
            connection.Open();
            db = new MySqlDataStore(connection);
            // The tables are dropped first so that leftovers from an earlier run do not break the
            // create.
            db.Execute("drop table if exists person");
            db.Execute("drop table if exists tag");
            db.Execute(PersonTable);
            db.Execute(TagTable);
        }

        protected override string ExpectedName => "MYSQL";
        /// <summary>
        /// This store opens its own connection from the string, so it sees only committed rows.
        /// </summary>
        protected override IDbContext OpenOther() => new MySqlDataStore(ConnectionString);
        protected override List<Person> MapperQueryWithWhere(string where) => new MySqlPersistent<Person>(connection).QueryWithWhere(where);
        protected override T MapperQuerySingle<T>(T key) => new MySqlPersistent<T>(connection).QuerySingle(key);
        protected override Person MapperQuerySingleWithWhere(string where) => new MySqlPersistent<Person>(connection).QuerySingleWithWhere(where);

        /// <summary>The person table with its Age read as an enum.</summary>
        public class Ranked
        {
            [Persistent("Code", true)]
            public int Id { get; set; }

            /// <summary>
            /// Age is typed as Grade, so the int column is converted to the enum on read; an Age of
            /// 1 gives Grade.High.
            /// </summary>
            public Grade Age { get; set; }
        }

        [Fact]
        public void Mapper_pages_with_limit_and_reads_enums()
        {
            // The rows are ann (1), bob (2) and cy (3). QueryWithPage(1, 1) asks for page 1 with
            // size 1 and returns bob, the second row, which shows that pages count from 0.
            Seed();
            db.Insert(new Person { Id = 3, Name = "cy", Age = 1 });
            Assert.Equal("bob", Assert.Single(new MySqlPersistent<Person>(connection).QueryWithPage(1, 1, "select * from person")).Name);
            // Here QuerySingle takes a raw SQL string instead of a key object.
            Assert.Equal(Grade.High, new MySqlPersistent<Ranked>(connection).QuerySingle("select * from person where Code = 3").Age);
        }

        [Fact]
        public void Stored_procedures_bind_arguments_by_position()
        {
            // The procedures are dropped first so the test can be rerun.
            db.Execute("drop procedure if exists add_person");
            db.Execute("drop procedure if exists clear_people");
            db.Execute("drop procedure if exists count_people");
            db.Execute("create procedure add_person(in pcode int, in pname varchar(50)) insert into person (Code, Name, Age) values (pcode, pname, 1)");
            db.Execute("create procedure clear_people() delete from person");
            db.Execute("create procedure count_people(in minAge int, out total int, out top_name varchar(50)) begin select count(*) into total from person where Age >= minAge; select max(Name) into top_name from person where Age >= minAge; end");

            // 5 and "eve" bind by position to pcode and pname, and the call reports 1 affected
            // row.
            Assert.Equal(1, db.CallStoreProcedure("add_person", 5, "eve"));
            Assert.Equal("eve", db.QueryScalar("select Name from person where Code = ?", 5));
            // clear_people takes no arguments; the count below shows the row was removed.
            db.CallStoreProcedure("clear_people");
            Assert.Equal(0, Convert.ToInt32(db.QueryScalar("select count(*) from person")));

            Seed();
            // When out-parameter names are given, their values come back as strings. With minAge
            // 40 only bob (45) qualifies, so total is "1" and top_name is "bob".
            Assert.Equal(new[] { "1", "bob" }, db.CallStoreProcedure("count_people", new object[] { 40 }, new[] { "total", "top_name" }));
        }
    }
}
