/*
 * Holds the jobs every IDbContext store must pass. Each derived class's constructor sets db and
 * creates the person and tag tables. xUnit makes a new instance for each test, so every test
 * starts with empty tables, and Dispose closes db. Mapper jobs reach the store's own mapper
 * through the abstract hooks, and OpenOther gives a second store to check what was committed. Seed
 * puts in ann (Code 1, Age 30, Born AnnBorn, Oslo) and bob (Code 2, Age 45, no Born, Rome).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    /// <summary>
    /// The jobs that every store offers through IDbContext, and the mapper jobs, run once for each
    /// store by the classes that derive from this one.
    /// </summary>
    public abstract class StoreTests : IDisposable
    {
        /// <summary>
        /// Column order matters: the DataTable tests add rows by position in the order Code, Name,
        /// Age, Born, City. Person maps Id to Code.
        /// </summary>
        protected const string PersonTable = "create table person (Code int primary key, Name varchar(50), Age int, Born datetime, City varchar(50))";
        /// <summary>
        /// tag has no primary key, to match Tag, which has none.
        /// </summary>
        protected const string TagTable = "create table tag (Name varchar(50))";
        /// <summary>
        /// AnnBorn has a time of day, so the round trips check that hours and minutes survive.
        /// </summary>
        protected static readonly DateTime AnnBorn = new DateTime(1990, 5, 1, 8, 30, 0);

        /// <summary>
        /// Set by the derived constructor before any test runs.
        /// </summary>
        protected IDbContext db;

        protected abstract string ExpectedName { get; }
        protected abstract List<Person> MapperQueryWithWhere(string where);
        protected abstract T MapperQuerySingle<T>(T key) where T : new();
        protected abstract Person MapperQuerySingleWithWhere(string where);

        /// <summary>Paging through rownum needs the real engine: the stand-ins' SQLite refuses it.</summary>
        protected virtual bool PagesWithRownum => false;

        /// <summary>A second store on the same database, to see what was committed.</summary>
        protected abstract IDbContext OpenOther();

        public virtual void Dispose()
        {
            db.Dispose();
        }

        protected void Seed()
        {
            List<Person> people = new List<Person>
            {
                new Person { Id = 1, Name = "ann", Age = 30, Born = AnnBorn, City = "Oslo" },
                new Person { Id = 2, Name = "bob", Age = 45, Born = null, City = "Rome" }
            };
            // The cast picks the list overload of Insert, which reports 2 rows.
            Assert.Equal(2, db.Insert((IList<Person>)people));
        }

        private string Names(IEnumerable<Person> people)
        {
            // Sorting by Id makes the result independent of the order the database returns rows
            // in.
            return string.Join(",", people.OrderBy(p => p.Id).Select(p => p.Name));
        }

        private int CountOther()
        {
            // A separate store sees only committed rows; it is disposed before the count is
            // returned.
            using (IDbContext other = OpenOther())
            {
                return Convert.ToInt32(other.QueryScalar("select count(*) from person"));
            }
        }

        [Fact]
        public void Opens_names_itself_and_disposes()
        {
            Assert.Equal(ExpectedName, db.GetDatabaseName());
            IDbContext other = OpenOther();
            // A fresh second store sees the empty table, and once it is disposed any query throws.
            Assert.Equal(0, other.Query("select * from person").Rows.Count);
            other.Dispose();
            Assert.ThrowsAny<Exception>(() => other.Query("select * from person"));
        }

        [Fact]
        public void Rolled_back_work_is_gone_and_committed_work_stays()
        {
            db.BeginTransaction();
            Seed();
            // After the rollback neither the other store nor db itself sees the seeded rows.
            db.Rollback();
            Assert.Equal(0, CountOther());
            Assert.Empty(db.Query<Person>());
            Assert.Equal(0, db.Query("select * from person").Rows.Count);

            db.BeginTransaction();
            Seed();
            // Query_Reader with one column returns one string list per column; column 0 holds "1"
            // and "2".
            Assert.Equal(new[] { "1", "2" }, db.Query_Reader("select Code from person order by Code", 1)[0]);
            DataTable changes = db.Query("select * from person order by Code");
            // AcceptChanges marks the loaded rows unchanged, so only the edited row counts as
            // modified. Update then writes just that row and returns 1.
            changes.AcceptChanges();
            changes.Rows[0]["Age"] = 31;
            Assert.Equal(1, db.Update(changes, "select * from person"));
            db.Commit();
            // Only after Commit does the other store see both rows.
            Assert.Equal(2, CountOther());
        }

        [Fact]
        public void Raw_sql_takes_question_mark_arguments()
        {
            // ? marks bind in order, and null binds as SQL NULL, so bob's City matches is null
            // below.
            Assert.Equal(1, db.Execute("insert into person (Code, Name, Age) values (?, ?, ?)", 1, "ann", 30));
            Assert.Equal(1, db.Execute("insert into person (Code, Name, Age, City) values (?, ?, ?, ?)", 2, "bob", 45, null));

            // Age > 20 and Name <> "bob" leaves only ann.
            DataTable table = db.Query("select Name from person where Age > ? and Name <> ?", 20, "bob");
            Assert.Equal("ann", Assert.Single(table.Rows.Cast<DataRow>())["Name"]);
            Assert.Equal(1, Convert.ToInt32(db.QueryScalar("select count(*) from person where Age > ? and City is null", 40)));

            // Two columns give two lists, with every value as a string.
            List<string>[] columns = db.Query_Reader("select Code, Name from person order by Code", 2);
            Assert.Equal(new[] { "1", "2" }, columns[0]);
            Assert.Equal(new[] { "ann", "bob" }, columns[1]);
        }

        [Fact]
        public void DataTables_insert_update_and_delete()
        {
            // The empty query gives a table whose columns match person, so rows can be added by
            // position. DBNull and null both store as NULL.
            DataTable rows = db.Query("select * from person");
            rows.Rows.Add(1, "ann", 30, AnnBorn, "Oslo");
            rows.Rows.Add(2, "bob", 45, DBNull.Value, "Rome");
            rows.Rows.Add(3, "cy", 20, DBNull.Value, null);
            Assert.Equal(3, db.Insert("person", rows));

            DataTable table = db.Query("select * from person order by Code");
            // Update("person", table) matches rows by the primary key, which must be set on the
            // table first.
            table.PrimaryKey = new[] { table.Columns["Code"] };
            table.Rows[0]["Name"] = "anna";
            db.Update("person", table);
            Assert.Equal("anna", db.QueryScalar("select Name from person where Code = 1"));

            DataTable changes = db.Query("select * from person order by Code");
            changes.AcceptChanges();
            changes.Rows[1]["Age"] = 46;
            Assert.Equal(1, db.Update(changes, "select * from person"));
            Assert.Equal(46, Convert.ToInt32(db.QueryScalar("select Age from person where Code = 2")));

            // Delete matches the key rows Code 1 and 2 and reports 2, leaving cy.
            DataTable key = db.Query("select * from person where Code < 3");
            key.PrimaryKey = new[] { key.Columns["Code"] };
            Assert.Equal(2, db.Delete("person", key));
            Assert.Equal("cy", db.QueryScalar("select Name from person"));
        }

        [Fact]
        public void Objects_go_in_and_come_out()
        {
            Seed();
            // Note has no column: it is skipped on insert and reads back as null.
            Assert.Equal(1, db.Insert(new Person { Id = 3, Name = "cy", Age = 20, Note = "not a column" }));
            Assert.Equal(1, db.Insert("person", new Person { Id = 4, Name = "di", Age = 60 }));

            IList<Person> all = db.Query<Person>();
            Assert.Equal("ann,bob,cy,di", Names(all));
            Person ann = all.Single(p => p.Id == 1);
            Assert.Equal(AnnBorn, ann.Born);
            Assert.Equal("Oslo", ann.City);
            Assert.Null(all.Single(p => p.Id == 2).Born);
            Assert.Null(all.Single(p => p.Id == 3).Note);

            Assert.Equal("bob,di", Names(db.Query<Person>("select * from person where Age > ?", 40)));
            Assert.Equal("cy", Names(db.Query<Person>("select * from person where Age < 25")));
            Assert.Equal("di", db.QuerySingle<Person>("select * from person where Age > ? and Name <> ?", 40, "bob").Name);
            Assert.Equal("ann", db.QuerySingle<Person>("select * from person where Code = 1").Name);
            // No matching row gives null instead of an exception.
            Assert.Null(db.QuerySingle<Person>("select * from person where Code = 9"));
            // QueryWithPage(1, 2) is page 1 of size 2 over four rows, so it returns the third and
            // fourth rows, cy and di. Stores that page through rownum fail here with a message
            // naming rownum.
            if (PagesWithRownum)
                Assert.Contains("rownum", Assert.ThrowsAny<Exception>(() => db.QueryWithPage<Person>(1, 2, "select * from person")).Message);
            else
                Assert.Equal("cy,di", Names(db.QueryWithPage<Person>(1, 2, "select * from person")));
        }

        [Fact]
        public void Objects_update_and_delete_by_key()
        {
            Seed();
            // Update writes every mapped column, so ann's null Born clears the stored value, while
            // bob's update sets one.
            Assert.Equal(1, db.Update(new Person { Id = 1, Name = "anna", Age = 31, Born = null }));
            Assert.Equal(1, db.Update("person", new Person { Id = 2, Name = "bobby", Age = 46, Born = AnnBorn }));
            Person anna = db.QuerySingle<Person>("select * from person where Code = 1");
            Assert.Equal("anna", anna.Name);
            Assert.Null(anna.Born);
            Assert.Equal(AnnBorn, db.QuerySingle<Person>("select * from person where Code = 2").Born);

            // Delete needs only the key.
            Assert.Equal(1, db.Delete(new Person { Id = 1 }));
            Assert.Equal(1, db.Delete("person", new Person { Id = 2 }));
            Assert.Empty(db.Query<Person>());
        }

        [Fact]
        public void Object_lists_update_and_delete()
        {
            Seed();
            IList<Person> people = db.Query<Person>();
            foreach (Person p in people) p.Age += 1;
            // Both Update calls write the same ages from the objects, so the stored ages are 31
            // and 46, not 32 and 47.
            Assert.Equal(2, db.Update(people));
            Assert.Equal(2, db.Update("person", people));
            Assert.Equal(new[] { 31, 46 }, db.Query<Person>().OrderBy(p => p.Id).Select(p => p.Age));
            // The rows are deleted, put back from the same objects, and deleted again through the
            // table-name overload.
            Assert.Equal(2, db.Delete(people));
            db.Insert("person", people);
            Assert.Equal(2, db.Delete("person", people));
            Assert.Empty(db.Query<Person>());
        }

        [Fact]
        public void Linq_selects_queries_updates_and_deletes()
        {
            Seed();
            Assert.Equal("bob", Names(db.Select<Person>(p => p.Age > 35)));
            Assert.Equal("ann,bob", Names(db.Select<Person>()));
            Assert.Equal("bob", Names(db.Query<Person>(p => p.Age > 35)));
            // Only the members named in the initializer, Age 50 and Name "anna", are set, and only
            // on Id 1. The Age >= 45 query then finds anna and bob.
            Assert.Equal(1, db.Update<Person>(p => p.Id == 1, p => new Person { Age = 50, Name = "anna" }));
            Assert.Equal("anna,bob", Names(db.Query<Person>(p => p.Age >= 45)));
            Assert.Equal(1, db.Delete<Person>(p => p.Name == "bob"));
            Assert.Equal("anna", Names(db.Query<Person>()));
        }

        [Fact]
        public void Mapper_queries_by_where_and_by_key()
        {
            Seed();
            Assert.Equal("bob", Names(MapperQueryWithWhere("Age > 40")));
            // A null where returns every row.
            Assert.Equal("ann,bob", Names(MapperQueryWithWhere(null)));
            Person ann = MapperQuerySingle(new Person { Id = 1 });
            Assert.Equal("Oslo", ann.City);
            // A key with no row gives null.
            Assert.Null(MapperQuerySingle(new Person { Id = 9 }));
            // Staff is keyed by Id too, and reads the same row as Person.
            Assert.Equal("Oslo", MapperQuerySingle(new Staff { Id = 1 }).City);
            Assert.Equal("bob", MapperQuerySingleWithWhere("Name = 'bob'").Name);
        }

        [Fact]
        public void Classes_without_key_or_table_are_refused()
        {
            // Tag has no key: insert and query still work, but update and delete throw with the
            // expected key message. Loose lacks the Table attribute, so even insert and query
            // throw.
            db.Insert(new Tag { Name = "x" });
            Assert.Equal("x", Assert.Single(db.Query<Tag>()).Name);
            Assert.Contains("主键", Assert.ThrowsAny<Exception>(() => db.Update(new Tag { Name = "y" })).Message);
            Assert.Contains("主键", Assert.ThrowsAny<Exception>(() => db.Delete(new Tag { Name = "x" })).Message);
            Assert.Contains("Table Attribute", Assert.ThrowsAny<Exception>(() => db.Insert(new Loose { Id = 1 })).Message);
            Assert.Contains("Table Attribute", Assert.ThrowsAny<Exception>(() => db.Query<Loose>()).Message);
        }
    }
}
