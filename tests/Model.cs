using System;
using System.ComponentModel;
using LANVATIA.Persistent;

namespace LANVATIA.Persistent.Tests
{
    [Table("person")]
    public class Person
    {
        [Persistent("Code", true)]
        [DisplayName("Number")]
        public int Id { get; set; }

        public string Name { get; set; }

        [DisplayFormat("0.0")]
        public int Age { get; set; }

        public DateTime? Born { get; set; }

        [Persistent(false)]
        public string Note { get; set; }

        public string City;
    }

    /// <summary>Mapped to a table but with no key.</summary>
    [Table("tag")]
    public class Tag
    {
        public string Name { get; set; }
    }

    /// <summary>Every mapped member, and the table, come from the base class.</summary>
    public class Staff : Person
    {
    }

    public enum Grade { Low, High }

    /// <summary>Enum members, a computed property and an indexer; no table.</summary>
    public class Mark
    {
        public int Id { get; set; }

        public Grade Grade { get; set; }

        public Grade? Best { get; set; }

        public string Label => Id + ":" + Grade;

        public int this[int index] => index;
    }

    /// <summary>No [Table] attribute.</summary>
    public class Loose
    {
        [Persistent("Code", true)]
        public int Id { get; set; }
    }
}
