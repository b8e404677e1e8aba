/*
 * Creates an empty SQLite file in the temp folder, makes a book table there, inserts two Book
 * rows, then prints every row and, through a predicate, only the books after 1970.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LANVATIA.Persistent;

[Table("book")]
public class Book
{
    [Persistent("Id", true)]
    public int Id { get; set; }

    public string Title { get; set; }

    public int Year { get; set; }
}

public static class Program
{
    public static void Main()
    {
        string file = Path.Combine(Path.GetTempPath(), "example-books.db");
        // File.Delete does nothing for a missing file; deleting first lets each run recreate the
        // table and reinsert keys 1 and 2 without colliding.
        File.Delete(file);
        using (SqliteDataStore db = new SqliteDataStore("Data Source=" + file))
        {
            db.Execute("create table book (Id int primary key, Title varchar(100), Year int)");
            db.Insert(new Book { Id = 1, Title = "Dune", Year = 1965 });
            db.Insert(new Book { Id = 2, Title = "Neuromancer", Year = 1984 });

            foreach (Book book in db.Query<Book>())
            {
                Console.WriteLine("{0} {1} ({2})", book.Id, book.Title, book.Year);
            }
            foreach (Book book in db.Select<Book>(b => b.Year > 1970))
            {
                Console.WriteLine("after 1970: {0}", book.Title);
            }
        }
    }
}
