/*
 * Checks how Table<T> turns LINQ expression trees into SQL, run through a SqliteDataStore in
 * memory. Each test instance loads three rows: ann (30, Oslo, born 1990), bob (45, null City, no
 * Born) and cyan (20, empty City). The Names helper runs Select with a predicate and joins the
 * sorted names, so expected strings don't depend on row order. The tests cover operators and
 * string methods, captured values, ordering, terminal operators with predicates, separate queries
 * from one table, and updates and deletes from member initializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    /// <summary>Table&lt;T&gt; turns LINQ into SQL; each query runs through a SqliteDataStore in memory.</summary>
    public class TableTests : IDisposable
    {
        /// <summary>
        /// The in-memory database lives only as long as this store's connection, so Dispose throws
        /// the data away.
        /// </summary>
        private readonly IDbContext db = new SqliteDataStore("Data Source=:memory:");

        public TableTests()
        {
            db.Execute("create table person (Code int primary key, Name varchar(50), Age int, Born datetime, City varchar(50))");
            // The cast picks the list overload of Insert.
            db.Insert((IList<Person>)new List<Person>
            {
                new Person { Id = 1, Name = "ann", Age = 30, Born = new DateTime(1990, 5, 1), City = "Oslo" },
                new Person { Id = 2, Name = "bob", Age = 45, City = null },
                new Person { Id = 3, Name = "cyan", Age = 20, City = "" }
            });
        }

        public void Dispose()
        {
            db.Dispose();
        }

        private string Names(System.Linq.Expressions.Expression<Func<Person, bool>> predicate)
        {
            return string.Join(",", db.Select(predicate).AsEnumerable().Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public void Operators_and_string_calls_translate()
        {
            Assert.Equal("ann", Names(p => p.Name == "ann"));
            Assert.Equal("bob,cyan", Names(p => p.Name != "ann"));
            Assert.Equal("cyan", Names(p => p.Age < 30));
            Assert.Equal("ann,cyan", Names(p => p.Age <= 30));
            Assert.Equal("bob", Names(p => p.Age > 30));
            Assert.Equal("ann,bob", Names(p => p.Age >= 30));
            Assert.Equal("ann", Names(p => p.Age > 25 && p.Age < 40));
            Assert.Equal("bob,cyan", Names(p => p.Age < 25 || p.Age > 40));
            Assert.Equal("bob", Names(p => (p.Age < 25 || p.Age > 40) && p.Name.StartsWith("b")));
            // The negation wraps the whole compound condition: only ann is both over 25 and named
            // ann, so bob and cyan remain.
            Assert.Equal("bob,cyan", Names(p => !(p.Age > 25 && p.Name == "ann")));
            Assert.Equal("ann,cyan", Names(p => !p.Name.StartsWith("b")));
            // Comparing with null must become is null: it matches only bob, because cyan's empty
            // string is not null.
            Assert.Equal("bob", Names(p => p.City == null));
            Assert.Equal("ann,cyan", Names(p => p.City != null));
            Assert.Equal("cyan", Names(p => p.Name.StartsWith("cy")));
            Assert.Equal("bob", Names(p => p.Name.EndsWith("ob")));
            Assert.Equal("cyan", Names(p => p.Name.Contains("ya")));
            // IsNullOrEmpty covers both bob's null and cyan's "".
            Assert.Equal("bob,cyan", Names(p => string.IsNullOrEmpty(p.City)));
            // The quote in the literal must be escaped, so the query runs and finds no row instead
            // of failing.
            Assert.Equal("", Names(p => p.Name == "o'brien"));
        }

        [Fact]
        public void Captured_values_translate()
        {
            // Captured locals, a member of a captured object, a null local and method calls on
            // captured values (AddDays, Trim) are all turned into values before the SQL is built.
            int minimum = 25;
            Person probe = new Person { Name = "bob" };
            string none = null;
            DateTime limit = new DateTime(2000, 1, 1);
            Assert.Equal("ann,bob", Names(p => p.Age > minimum));
            Assert.Equal("bob", Names(p => p.Name == probe.Name));
            // A captured null behaves like a literal null: == gives bob and != gives ann and cyan.
            Assert.Equal("bob", Names(p => p.City == none));
            Assert.Equal("ann,cyan", Names(p => p.City != none));
            // Only ann has a Born value; the rows with NULL Born never match a comparison.
            Assert.Equal("ann", Names(p => p.Born < limit));
            Assert.Equal("ann", Names(p => p.Born < limit.AddDays(1)));
            Assert.Equal("bob", Names(p => p.Name == probe.Name.Trim()));
        }

        [Fact]
        public void Ordering_and_first_or_default()
        {
            // OrderBy and OrderByDescending sort by Age (20, 30, 45) in the query itself.
            Assert.Equal(new[] { "cyan", "ann", "bob" }, db.Select<Person>().OrderBy(p => p.Age).AsEnumerable().Select(p => p.Name));
            Assert.Equal(new[] { "bob", "ann", "cyan" }, db.Select<Person>().OrderByDescending(p => p.Age).AsEnumerable().Select(p => p.Name));
            Assert.Equal("bob", db.Select<Person>(p => p.Age > 40).FirstOrDefault().Name);
            // No matching row gives null from FirstOrDefault.
            Assert.Null(db.Select<Person>(p => p.Age > 90).FirstOrDefault());
        }

        [Fact]
        public void Terminal_operators_keep_their_predicate()
        {
            Assert.Equal("bob", db.Select<Person>().First(p => p.Age > 40).Name);
            // First's predicate is added to Select's: Age > 25 and Age < 40 leaves only ann.
            Assert.Equal("ann", db.Select<Person>(p => p.Age > 25).First(p => p.Age < 40).Name);
            // Age < 40 matches ann (30) and cyan (20), so the count is 2.
            Assert.Equal(2, db.Select<Person>().Count(p => p.Age < 40));
            Assert.Equal(3, db.Select<Person>().Count());
            Assert.True(db.Select<Person>().Any(p => p.Name == "cyan"));
            Assert.False(db.Select<Person>().Any(p => p.Name == "dan"));
            Assert.Equal(45, db.Select<Person>().Max(p => p.Age));
        }

        [Fact]
        public void Queries_from_one_table_keep_their_own_filter()
        {
            Table<Person> people = new Table<Person>(db);
            // Each Where made from the same table keeps its own filter; the filters do not add up
            // on the table.
            IQueryable<Person> old = people.Where(p => p.Age > 40);
            IQueryable<Person> young = people.Where(p => p.Age < 25);
            Assert.Equal(new[] { "bob" }, old.AsEnumerable().Select(p => p.Name));
            Assert.Equal(new[] { "cyan" }, young.AsEnumerable().Select(p => p.Name));

            Table<Person> all = new Table<Person>(db);
            Assert.Equal("bob", Assert.Single(all.Query(p => p.Age > 40)).Name);
            // Query with a predicate leaves the table unfiltered, so enumerating it still gives
            // all 3 rows.
            Assert.Equal(3, all.AsEnumerable().Count());
        }

        [Fact]
        public void Updates_and_deletes_translate()
        {
            Table<Person> table = new Table<Person>(db);
            // With no predicate, Update sets Age 50 on all 3 rows.
            Assert.Equal(3, table.Update(p => new Person { Age = 50 }));
            Assert.Equal("ann,bob,cyan", Names(p => p.Age == 50));
            // The named-table overload changes only Id 1, setting both Name and City.
            Assert.Equal(1, table.Update("person", p => p.Id == 1, p => new Person { Name = "anna", City = "Bergen" }));
            Assert.Equal("anna", Names(p => p.City == "Bergen"));
            // Id > 1 removes bob and cyan and reports 2, leaving anna.
            Assert.Equal(2, table.Delete("person", p => p.Id > 1));
            Assert.Equal("anna", Names(p => p.Age > 0));
        }
    }
}
