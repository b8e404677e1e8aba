/*
 * Builds the where-clause text that picks out one entity by its key members. A static constructor
 * reads the TableAttribute and PersistentAttribute metadata for each T into a column list, using
 * the same mapping rules as Table. GetWhere then reads each key member of the given object by
 * reflection and joins one equality test per key onto an always-true start.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LANVATIA.Persistent
{

	public class WhereClause<T> where T: new()
	{
		/// <summary>
		/// Same member mapping as in Table, kept as a list only, with no name lookup.
		/// </summary>
		private class ColumnInfo 
		{
			public bool IsKey {
				get {
					return isKey;
				}
				set {
					isKey = value;
				}
			}

			public Type DataType {
				get {
					return dataType;
				}
				set {
					dataType = value;
				}
			}

			public bool Field {
				get {
					return field;
				}
				set {
					field = value;
				}
			}

			public string Name {
				get {
					return name;
				}
				set {
					name = value;
				}
			}

			public string MapTo {
				get {
					return mapTo;
				}
				set {
					mapTo = value;
				}
			}
			private bool isKey = false;
			public ColumnInfo(bool field, string name, Type dataType, bool key) {
				this.field = field;
				this.name = name;
				this.mapTo = name;
				this.dataType = dataType;
				this.isKey = key;
			}
			
			public ColumnInfo(bool field, string name, string mapTo, Type dataType, bool key) {
				this.field = field;
				this.name = name;
				this.mapTo = mapTo;
				this.dataType = dataType;
				this.isKey = key;
			}
			private string mapTo;
			private string name;
			private bool field;
			private Type dataType;
		}
		
		private static string tableName;
		private static List<ColumnInfo> columns;
		/// <summary>
		/// Stays true unless some persistent member is marked as key.
		/// </summary>
		private static bool isReadonly;
		
		public static bool IsReadonly {
			get {
				return isReadonly;
			}
		}
		
		private static string TableName {
			get {
				return tableName;
			}
		}
		
		static WhereClause()
		{
			tableName = null;
			columns = new List<ColumnInfo>();
			isReadonly = true;
			
			GetMemberInfo();
		}
		
		/// <summary>
		/// The table name must be defined even though it does not appear in the result. Non-key
		/// columns are read and then ignored.
		/// </summary>
		public string GetWhere(T obj)
		{
			if(string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' not define Table Attribute",typeof(T).FullName));
			Type t = typeof(T);
			// The always-true start keeps the text valid when there are no key members and lets
			// every key test begin with and.
			string where = " 1 = 1 ";
			foreach(ColumnInfo col in columns) {
				object miValue;
				if(col.Field) {
					miValue = t.InvokeMember(col.Name, 
					                         BindingFlags.GetField | 
					                         BindingFlags.Instance |
					                         BindingFlags.NonPublic |
					                         BindingFlags.Public,
					                         null, obj, null);
				}
				else {
					miValue = t.InvokeMember(col.Name,
					                         BindingFlags.GetProperty|
					                         BindingFlags.Instance |
					                         BindingFlags.NonPublic |
					                         BindingFlags.Public,
					                         null,
					                         obj ,null
					                        );			
				}
				// For keys Id = 5 and Code = null the result is " 1 = 1  and Id='5' and Code is
				// null". Values are always compared as quoted ToString text with single quotes
				// doubled.
				if(col.IsKey && miValue == null) {
					where += " and " + col.MapTo + " is null";
				}
				else if(col.IsKey) {
					where += " and " + col.MapTo + "='" + miValue.ToString().Replace("'", "''") + "'";
				}
			}
			return where;
		}
		
		/// <summary>
		/// Runs once from the static constructor and appends properties, then fields, in reflection
		/// order. A member marked Persistent false is skipped, and an unmarked member is kept as a
		/// non-key column under its own name.
		/// </summary>
		private static void GetMemberInfo() {
			Type t = typeof(T);
			foreach(Attribute attr in t.GetCustomAttributes(true)) {
				TableAttribute ta = attr as TableAttribute;
				
				if(ta != null) {
					tableName = ta.TableName;
				}
			}
			
			PersistentAttribute pa;
			foreach(PropertyInfo pi in t.GetProperties()) {
				bool isPersistent  = false;
				foreach(Attribute attr in pi.GetCustomAttributes(true)) {
					pa = attr as PersistentAttribute;
					if(pa != null) {
						isPersistent = true;
						if(pa.Persistent) {
							if(pa.IsKey) isReadonly = false;
							columns.Add( 
								new ColumnInfo(false, pi.Name, pa.MapTo, pi.PropertyType,pa.IsKey)
							);
						}
					}
				}
				if(!isPersistent) {
					columns.Add( 
						new ColumnInfo(false, pi.Name, pi.PropertyType,false)
					);
				}
			}
			foreach(FieldInfo fi in t.GetFields()) {
				bool isPersistent  = false;
				foreach(Attribute attr in fi.GetCustomAttributes(true)) {
					pa = attr as PersistentAttribute;
					if(pa != null) {
						isPersistent = true;
						if(pa.Persistent) {
							if(pa.IsKey) isReadonly = false;
							columns.Add( 
								new ColumnInfo(true, fi.Name, pa.MapTo, fi.FieldType,pa.IsKey)
							);
						}
					}
				}
				if(!isPersistent) {
					columns.Add( 
						new ColumnInfo(true, fi.Name, fi.FieldType,false)
					);
				}
			}
		}
	}
}
