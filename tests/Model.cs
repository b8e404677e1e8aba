using System;
using System.ComponentModel;
using LANVATIA.Persistent;

namespace LANVATIA.Persistent.Tests
{
    [Table("person")]
    public class Person
    {
        /// <summary>
        /// Maps Id to the key column Code, and the display name becomes the DataTable caption.
        /// </summary>
        [Persistent("Code", true)]
        [DisplayName("Number")]
        public int Id { get; set; }

        public string Name { get; set; }

        [DisplayFormat("0.0")]
        public int Age { get; set; }

        public DateTime? Born { get; set; }

        [Persistent(false)]
        public string Note { get; set; }

        /// <summary>
        /// This is a field, not a property, so the tests cover both kinds of member.
        /// </summary>
        public string City;
    }

    /// <summary>Mapped to a table but with no key.</summary>
    [Table("tag")]
    public class Tag
    {
        public string Name { get; set; }
    }

    /// <summary>No [Table] attribute.</summary>
    public class Loose
    {
        [Persistent("Code", true)]
        public int Id { get; set; }
    }
}
