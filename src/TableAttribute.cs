/*
 * Attribute that tags a class, property, field or interface with a table name and an optional
 * description, and is inherited by subclasses.
 */
using System;

namespace LANVATIA.Persistent
{
	[AttributeUsage(AttributeTargets.Class | 
	                AttributeTargets.Property | 
	                AttributeTargets.Field|
	                AttributeTargets.Interface,
	                Inherited = true)]
	
	public class TableAttribute: Attribute
	{
		public string TableName
		{
			get{ return tableName;}
		}
		
		public TableAttribute(string tableName)
		{
			this.tableName = tableName;
			// Without a description the field is empty rather than null.
			this.description = string.Empty;
		}
		
		public TableAttribute(string tableName, string desc)
		{
			this.tableName = tableName;
			this.description = desc;
		}
		
		private string tableName ;
		private string description;
	}
}
