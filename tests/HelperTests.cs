/*
 * Exercises the helpers that need no database. WhereClause and SqlHelper build SQL text from
 * objects and from SqlArg-tagged arguments. The ExtentDataTable extensions convert lists,
 * DataTables and single cell values. XmlPersistent maps XML elements and attributes to objects and
 * back. DisplayFormt, the MemberInfo extensions and ToJson are also covered. The small classes at
 * the top are the inputs: PersonArg carries SqlArg conditions, Item marks its key with Persistent,
 * and StockItem inherits that key. Each test builds its own data, and the only shared state is the
 * current culture, which one test changes and then restores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Xml;
using Xunit;

namespace LANVATIA.Persistent.Tests
{
    public class PersonArg
    {
        /// <summary>
        /// The true flag turns this into a like condition with wildcards on both sides, as the
        /// expected SQL below shows: "o'b" gives like '%o''b%'.
        /// </summary>
        [SqlArg(true, "Name")]
        public string Name { get; set; }

        [SqlArg(Symbol.MoreOrEqual, "Age")]
        public int Age { get; set; }

        [SqlArg("<", "Born")]
        public DateTime Born { get; set; }

        [SqlArg(Symbol.Equal, "City")]
        public string City { get; set; }

        /// <summary>
        /// Since targets the same Born column as Born, so the two properties give an upper and a
        /// lower bound on one column.
        /// </summary>
        [SqlArg(Symbol.MoreThan, "Born")]
        public DateTime? Since { get; set; }
    }

    public class Item
    {
        /// <summary>
        /// Maps Id to the name code and marks it as the key; XmlPersistent.Update and Delete use it
        /// to find the matching element.
        /// </summary>
        [Persistent("code", true)]
        public int Id { get; set; }

        public string Name { get; set; }

        public int Count { get; set; }
    }

    public class StockItem : Item
    {
        public decimal? Price { get; set; }

        public string Label => Name + Count;
    }

    /// <summary>The jobs that need no database.</summary>
    public class HelperTests
    {
        [Fact]
        public void WhereClause_gives_the_key_condition()
        {
            // Only the key is used: Id 3 becomes Code='3' after the always-true " 1 = 1 " prefix,
            // and Name "x" is ignored. Loose has no key, so GetWhere throws.
            Assert.Equal(" 1 = 1  and Code='3'", new WhereClause<Person>().GetWhere(new Person { Id = 3, Name = "x" }));
            Assert.Equal(" 1 = 1  and Code='3'", new WhereClause<Staff>().GetWhere(new Staff { Id = 3 }));
            Assert.ThrowsAny<Exception>(() => new WhereClause<Loose>().GetWhere(new Loose()));
        }

        [Fact]
        public void SqlHelper_skips_empty_minus_one_and_min_date()
        {
            SqlHelper helper = new SqlHelper();
            // A blank Name, Age -1, DateTime.MinValue and a null City each count as unset, so only
            // the " 1 = 1 " base is left.
            Assert.Equal(" 1 = 1 ", helper.GetWhere(new PersonArg { Name = " ", Age = -1, Born = DateTime.MinValue, City = null }));
            // Conditions follow the property order. The quote in "o'b" is doubled, Age 30 is
            // written quoted as '30', and DateTimes are written as yyyyMMddHHmmss digits inside
            // to_date.
            Assert.Equal("select * from person where  1 = 1  and Name like '%o''b%' and Age >= '30' and Born < to_date('20200102030405','yyyy-mm-dd hh24:mi:ss') and City = 'Oslo' and Born > to_date('20190102030405','yyyy-mm-dd hh24:mi:ss')",
                helper.GetSqlSelect("person", new PersonArg { Name = "o'b", Age = 30, Born = new DateTime(2020, 1, 2, 3, 4, 5), City = "Oslo", Since = new DateTime(2019, 1, 2, 3, 4, 5) }));
        }

        [Fact]
        public void DataTables_and_lists_convert_both_ways()
        {
            // ann carries Note, which is not a column; bob leaves Born and City unset.
            List<Person> people = new List<Person>
            {
                new Person { Id = 1, Name = "ann", Age = 30, Born = new DateTime(1990, 5, 1), City = "Oslo", Note = "left out" },
                new Person { Id = 2, Name = "bob", Age = 45 }
            };
            DataTable table = people.ToDataTable();
            // Columns follow the property order, Id is renamed to its column Code, and Note gets
            // no column.
            Assert.Equal(new[] { "Code", "Name", "Age", "Born", "City" }, ColumnNames(table));
            // Code takes its caption "Number" from Person's mapping, while an unmapped caption
            // stays the column name.
            Assert.Equal("Number", table.Columns["Code"].Caption);
            Assert.Equal("Name", table.Columns["Name"].Caption);
            Assert.Equal(typeof(DateTime), table.Columns["Born"].DataType);
            // The column type is plain DateTime, not the nullable type, so bob's null Born is
            // stored as DBNull.
            Assert.Equal(DBNull.Value, table.Rows[1]["Born"]);

            // Going back, Code is mapped to Id, DBNull Born becomes null, and Note stays null
            // because it has no column.
            IList<Person> back = table.ToList<Person>();
            Assert.Equal(new DateTime(1990, 5, 1), back[0].Born);
            Assert.Equal("Oslo", back[0].City);
            Assert.Null(back[0].Note);
            Assert.Null(back[1].Born);
            Assert.Equal(45, back[1].Age);

            // Enum targets: the value 1 reads as Grade.High from both the int Grade column and the
            // long Best column, and DBNull in Best gives a null nullable enum.
            DataTable marks = new DataTable();
            marks.Columns.Add("Id", typeof(int));
            marks.Columns.Add("Grade", typeof(int));
            marks.Columns.Add("Best", typeof(long));
            marks.Rows.Add(1, 1, DBNull.Value);
            marks.Rows.Add(2, 0, 1L);
            IList<Mark> read = marks.ToList<Mark>();
            Assert.Equal(Grade.High, read[0].Grade);
            Assert.Null(read[0].Best);
            Assert.Equal(Grade.High, read[1].Best);
        }

        private static List<string> ColumnNames(DataTable table)
        {
            List<string> names = new List<string>();
            foreach (DataColumn column in table.Columns) names.Add(column.ColumnName);
            return names;
        }

        [Fact]
        public void Cell_values_convert_with_db_null_defaults()
        {
            Assert.Equal(7, "7".ToInt());
            Assert.Equal(0, DBNull.Value.ToInt());
            Assert.Equal(2.5, "2.5".ToDouble());
            Assert.Equal(0, DBNull.Value.ToDouble());
            // ToString is called through the class, because 12.ToString() would bind to
            // object.ToString.
            Assert.Equal("12", ExtentDataTable.ToString(12));
            Assert.Equal("", ExtentDataTable.ToString(DBNull.Value));
            Assert.Equal(new DateTime(2020, 1, 2), new DateTime(2020, 1, 2).ToDateTime());
            Assert.Null(DBNull.Value.ToDateTime());
        }

        /// <summary>
        /// The two item elements hold their values as child elements, and entry holds them as
        /// attributes. The second item has an empty Count and no Price.
        /// </summary>
        private const string Items =
            "<items><item><code>1</code><Name>pen</Name><Count>4</Count><Price>2.5</Price></item>" +
            "<item><code>2</code><Name>ink</Name><Count/></item>" +
            "<entry code=\"3\" Name=\"cap\" Count=\"9\"/></items>";

        [Fact]
        public void Xml_elements_and_attributes_read_into_objects()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Items);
            XmlPersistent<Item> xml = new XmlPersistent<Item>(doc);
            // The path matches only item elements, so entry is not read here.
            List<Item> items = xml.SelectElement("/items/item");
            Assert.Equal(2, items.Count);
            Assert.Equal("pen", items[0].Name);
            Assert.Equal(4, items[0].Count);
            // An empty Count element reads as 0.
            Assert.Equal(0, items[1].Count);
            Item entry = Assert.Single(xml.SelectAttribute("/items/entry"));
            Assert.Equal(3, entry.Id);
            Assert.Equal(9, entry.Count);
            // GetElement writes child elements in property order, with Id under its mapped name
            // code and a two-space indent; the expected text swaps in Environment.NewLine so it
            // matches on any platform.
            string cup = xml.GetElement("item", new Item { Id = 5, Name = "cup", Count = 1 });
            Assert.Equal("<item>\r\n  <code>5</code>\r\n  <Name>cup</Name>\r\n  <Count>1</Count>\r\n</item>".Replace("\r\n", Environment.NewLine), cup);
            XmlDocument back = new XmlDocument();
            back.LoadXml(cup);
            // Round trip: the written element parses back with its key.
            Assert.Equal(5, Assert.Single(new XmlPersistent<Item>(back).SelectElement("/item")).Id);

            // StockItem reads the same document; its inherited Id still maps to code.
            XmlPersistent<StockItem> stock = new XmlPersistent<StockItem>(doc);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // This culture uses a comma as its decimal separator, yet Price "2.5" still reads as
            // 2.5. The old culture is restored right after the call, before the asserts.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            List<StockItem> stocked = stock.SelectElement("/items/item");
            CultureInfo.CurrentCulture = culture;
            Assert.Equal(2.5m, stocked[0].Price);
            Assert.Equal(1, stocked[0].Id);
            // The second item has no Price element, so Price stays null.
            Assert.Null(stocked[1].Price);
            Assert.Equal("ink", stocked[1].Name);
            Assert.Equal(9, Assert.Single(stock.SelectAttribute("/items/entry")).Count);
        }

        [Fact]
        public void Xml_update_and_delete_find_the_element_by_key()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Items);
            XmlPersistent<Item> xml = new XmlPersistent<Item>(doc);
            // Update locates the item whose code equals Id 2 and rewrites its children, so Count
            // becomes 7 and item 1 keeps 4.
            xml.Update("/items/item", new Item { Id = 2, Name = "ink", Count = 7 });
            Assert.Equal("7", doc.SelectSingleNode("/items/item[code='2']/Count").InnerText);
            Assert.Equal("4", doc.SelectSingleNode("/items/item[code='1']/Count").InnerText);

            // Delete removes only the item with code 1, so item 2 is left.
            xml.Delete("/items/item", new Item { Id = 1 });
            Item left = Assert.Single(xml.SelectElement("/items/item"));
            Assert.Equal(2, left.Id);
            // Tag has no key, so Update has nothing to match on and throws.
            Assert.ThrowsAny<Exception>(() => new XmlPersistent<Tag>(doc).Update("/items/item", new Tag()));
        }

        [Fact]
        public void DisplayFormt_reads_display_format()
        {
            // Age declares the display format "0.0" on Person and Name declares none.
            DisplayFormt<Person> formats = new DisplayFormt<Person>();
            Assert.True(formats.ContainField("Age"));
            Assert.False(formats.ContainField("Name"));
            Assert.Equal("0.0", formats["Age"]);
        }

        [Fact]
        public void Reflection_reads_and_writes_members_and_writes_json()
        {
            Person person = new Person { Name = "ann" };
            MemberInfo name = typeof(Person).GetProperty("Name");
            MemberInfo city = typeof(Person).GetField("City");
            // The same SetValue/GetValue extensions handle a property (Name) and a field (City); a
            // ConstructorInfo is neither, so it throws InvalidOperationException.
            name.SetValue(person, "bobby");
            city.SetValue(person, "Rome");
            Assert.Equal("bobby", name.GetValue(person));
            Assert.Equal("Rome", city.GetValue(person));
            Assert.Throws<InvalidOperationException>(() => typeof(Person).GetConstructor(Type.EmptyTypes).GetValue(person));

            DataTable table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("Name");
            // An empty table gives an empty JSON array.
            Assert.Equal("[]", table.ToJson());
            table.Rows.Add(2, "bobby");
            table.Rows.Add(3, "cy");
            string json = table.ToJson();
            // The columns were added without a type, so they hold strings and every value is
            // written as a JSON string, "2" rather than 2.
            Assert.Equal("[{\"Id\":\"2\",\"Name\":\"bobby\"},{\"Id\":\"3\",\"Name\":\"cy\"}]", json);
            Assert.Equal("cy", System.Text.Json.JsonDocument.Parse(json).RootElement[1].GetProperty("Name").GetString());
            // The quotes and the backslash must be escaped so that parsing gives back the exact
            // text.
            table.Rows.Add(4, "say \"hi\" \\ bye");
            Assert.Equal("say \"hi\" \\ bye", System.Text.Json.JsonDocument.Parse(table.ToJson()).RootElement[2].GetProperty("Name").GetString());
        }
    }
}
