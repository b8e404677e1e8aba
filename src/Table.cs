/*
 * Turns LINQ expression trees over an entity type into SQL text and runs that text through an
 * IDbContext. A static constructor reads the entity's TableAttribute and PersistentAttribute
 * metadata once per T into shared static state: the table name, the column map and the read-only
 * flag. Every visitor and command method reads that state. A query starts as a constant wrapping a
 * table, and each Queryable operator produces a new Table through CreateQuery. Enumeration or
 * Execute then walks the whole chain through VisitExpression, VisitBinaryExpression and
 * VisitMethodCall to build one select. Update and Delete build their statements the same way, from
 * a predicate and a member-init updater.
 */
namespace LANVATIA.Persistent
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq.Expressions;
	using System.Linq;
	using System.Reflection;
	
	public class Table<T> : IQueryable<T>, IOrderedQueryable<T>, IQueryProvider where T : new()
	{
		/// <summary>
		/// SQL operator text for each node type, padded with spaces so the visitors can join
		/// operand strings without adding separators.
		/// </summary>
		private static Dictionary<ExpressionType, string> tokens =
			new Dictionary<ExpressionType, string>();
		
		/// <summary>
		/// Context that runs every statement; it stays null when the parameterless constructor is
		/// used.
		/// </summary>
		private IDbContext db;
			
		/// <summary>
		/// Query tree this instance stands for; a fresh table holds Expression.Constant(this),
		/// which VisitExpression renders as the table name.
		/// </summary>
		private Expression expression;
		private static string tableName;
		
		/// <summary>
		/// Shared by every Table of the same closed T; stays true unless some persistent member is
		/// marked as key, and while true Update and Delete return 0 without running anything.
		/// </summary>
		static bool isReadonly = true;
		static List<ColumnInfo> columns = new List<ColumnInfo>();
		/// <summary>
		/// Maps member name to ColumnInfo so visitors and updaters can swap a member for its MapTo
		/// column name.
		/// </summary>
		static Dictionary<string,ColumnInfo> dictColumn = new Dictionary<string, ColumnInfo>();
		
		
		/// <summary>
		/// Runs once per closed T before first use, so the attribute metadata is read only once for
		/// each entity type.
		/// </summary>
		static Table()
		{
			tokens[ExpressionType.Equal] = " = ";
			tokens[ExpressionType.NotEqual] = " <> ";
			tokens[ExpressionType.GreaterThan] = " > ";
			tokens[ExpressionType.GreaterThanOrEqual] = " >= ";
			tokens[ExpressionType.LessThan] = " < ";
			tokens[ExpressionType.LessThanOrEqual] = " <= ";
			tokens[ExpressionType.AndAlso] = " and ";
			tokens[ExpressionType.And] = " and ";
			tokens[ExpressionType.OrElse] = " or ";
			tokens[ExpressionType.Not] = " not ";
			
			
			GetMemberInfo();
		}
		public Type ElementType {
			get { return typeof(T); }
		}

		public Expression Expression {
			get { return expression; }
		}

		public IQueryProvider Provider {
			get { return this; }
		}

		/* List */
		public IEnumerator<T> GetEnumerator()
		{
			// The tree renders as the table name followed by its clauses, so only the select
			// prefix is added here; for example table.Where(x => x.Age > 3) becomes "select * from
			// items where Age > '3'".
			string sql = "select * from " + VisitExpression(expression);
			return db.Query<T>(sql).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return null;
		}

		/* IQueryProvider members */
		/* Each query is a table of its own, so a later query from the same table leaves it as it is. */
		public IQueryable CreateQuery(Expression expression)
		{
			return new Table<T>(db) { expression = expression };
		}

		public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
		{
			// The cast succeeds only when Table<T> is an IQueryable<TElement>, so a projection to
			// another element type, such as Select into an anonymous type, throws
			// NotSupportedException.
			IQueryable<TElement> q = new Table<T>(db) { expression = expression } as IQueryable<TElement>;
			if (q == null)
				throw new NotSupportedException(
						string.Format("The return type '{0}' is not supported", typeof(TElement).FullName));
			return q;
		}

		public object Execute(Expression expression)
		{
			return new List<T>();
		}

		public TResult Execute<TResult>(Expression expression)
		{
			// The outermost call names the operator, for example Count, and its source chain is
			// rendered underneath it; a root that is not a call node fails this cast.
			string method = ((MethodCallExpression)expression).Method.Name;
			// For Max the visitor yields " max( col) from table ..."; for example Where(x => x.Age
			// > 3).Max(x => x.Id) runs "select  max( Id) from items where Age > '3'".
			string sql = (method == "Max" ? "select " : "select * from ") + VisitExpression(expression);
			Console.WriteLine(sql);
			// Max reads its one value; Count and Any count the rows; the rest take the first row.
			if (method == "Max") return (TResult) Convert.ChangeType(db.QueryScalar(sql), typeof(TResult));
			IList<T> data = db.Query<T>(sql);
			if (method == "Count") return (TResult)(object) data.Count;
			if (method == "Any") return (TResult)(object) (data.Count > 0);
			// All matching rows are fetched, and the first is returned for First and Single alike;
			// with no rows the result is default(TResult), so First gives null instead of
			// throwing.
			if (data.Count > 0) return (TResult) Convert.ChangeType(data[0], typeof(TResult));
			else return default(TResult);
		}
		
		public IList<T> Query(Expression<Func<T,bool>> expression) {
			// VisitExpression on the whole lambda descends to its body, so only the condition text
			// follows where.
			string sql = "select * from " + tableName + " where " + VisitExpression(expression);
			Console.WriteLine(sql);
			return db.Query<T>(sql);
		}
		
		public int Update(Expression<Func<T, T>> updater)
		{
			if(isReadonly) return 0;
			// A missing TableAttribute leaves tableName null, and the update statement cannot be
			// built without it.
			if(string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The entity class '{0}' Not define Table Attribute",typeof(T).FullName));
			// predicate stays empty here, so this overload emits an update with no where clause.
			string predicate = "";
			string changes = "";
			// The updater must be a member-init such as x => new T { Age = 2 }; any other body
			// fails this cast, as does a binding that is not a plain assignment.
			MemberInitExpression body =(MemberInitExpression)updater.Body;
			
			foreach(MemberBinding mb in body.Bindings) {
				string name = mb.Member.Name;
				string cname = name;
				if(dictColumn.ContainsKey(name)) {
					cname = dictColumn[name].MapTo;
				}
				// Each assignment becomes "col = value, "; for example { Name = "a", Age = 2 }
				// builds "Name = 'a', Age = '2', ", and the final Remove drops the trailing comma
				// and space. With no bindings, Remove gets a negative index and throws
				// ArgumentOutOfRangeException.
				changes += string.Format("{0} = {1}, ", cname, 
				                         VisitExpression(((MemberAssignment)mb).Expression));
			}
			string sql = string.Format("update {0} set {1} {2}", tableName,
			                          changes.Remove(changes.Length-2, 2), predicate);

			return db.Execute(sql);			
		}

		/// <summary>
		/// Takes the table name from the caller and skips both the read-only check and the
		/// TableAttribute check.
		/// </summary>
		public int Update(string tableName, Expression<Func<T, bool>> predicate, Expression<Func<T, T>> updater)
		{
			string selector = " where " + VisitExpression(predicate.Body);
			
			string setter = "";
			MemberInitExpression body =(MemberInitExpression)updater.Body;
			
			foreach(MemberBinding mb in body.Bindings) {
				string name = mb.Member.Name;
				string cname = name;
				if(dictColumn.ContainsKey(name)) {
					cname = dictColumn[name].MapTo;
				}
				setter += string.Format("{0} = {1},", cname,VisitExpression(((MemberAssignment)mb).Expression));
			}
			
			// Entries here end in "," with no space, so only one character is removed.
			string sql = string.Format("update {0} set {1} {2}",tableName,setter.Remove(setter.Length-1,1),selector);
			return db.Execute(sql);
		}
		
		public int Update(Expression<Func<T, bool>> predicate, Expression<Func<T, T>> updater)
		{
			if(isReadonly) return 0;
			if(string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The entity class '{0}' Not define Table Attribute",typeof(T).FullName));
			string where = " where " + VisitExpression(predicate.Body);
			
			string set = "";
			MemberInitExpression member =(MemberInitExpression)updater.Body;
			
			foreach(MemberBinding mb in member.Bindings) {
				string name = mb.Member.Name;
				string cname = name;
				if(dictColumn.ContainsKey(name)) {
					cname = dictColumn[name].MapTo;
				}
				set += string.Format("{0} = {1},", cname,VisitExpression(((MemberAssignment)mb).Expression));
			}
			
			string sql = string.Format("update {0} set {1} {2}", tableName,set.Remove(set.Length-1,1),where);
			return db.Execute(sql);
		}
		/// <summary>
		/// Uses the caller's table name and skips the read-only and TableAttribute checks that the
		/// other Delete overload applies.
		/// </summary>
		public int Delete(string tableName, Expression<Func<T, bool>> predicate)
		{
			string sql = string.Format("delete from {0} where {1}",tableName,VisitExpression(predicate));
			return db.Execute(sql);
		}
		
		public int Delete(Expression<Func<T, bool>> predicate) {
			if(isReadonly) return 0;
			if(string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The entity class '{0}' Not define Table Attribute",typeof(T).FullName));
			string sql = string.Format("delete from {0} where {1}",tableName,VisitExpression(predicate));
			return db.Execute(sql);
		}

		/// <summary>
		/// True only for a constant node whose value is null.
		/// </summary>
		protected bool IsNullConstant(Expression exp)
		{
			return (exp.NodeType == ExpressionType.Constant && ((ConstantExpression)exp).Value == null);
		}

		/// <summary>
		/// Doubles single quotes so the text can sit inside a '...' SQL literal; for example O'Neil
		/// becomes O''Neil.
		/// </summary>
		private static string EscapeLiteral(object value)
		{
			string text = Convert.ToString(value);
			return text.Replace("'", "''");
		}

		/* A captured or computed value: text and dates quoted, numbers in the invariant culture, null as NULL. */
		private static string Literal(object value)
		{
			if (value == null) return " NULL ";
			if (value is string) return string.Format("'{0}'", EscapeLiteral(value));
			if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private string VisitBinaryExpression(BinaryExpression b)
		{
			// The right side is rendered before the operator is chosen so that a NULL operand can
			// switch = to IS.
			string result = VisitExpression(b.Left);
			// A null constant and a captured null both visit as NULL, which takes IS and IS NOT.
			string right = VisitExpression(b.Right);
			switch (b.NodeType) {
				case ExpressionType.Equal:
					if (right == " NULL ") {
						result += " IS ";
					} else {
						result += tokens[b.NodeType];
					}
					break;
				case ExpressionType.NotEqual:
					if (right == " NULL ") {
						result += " IS NOT ";
					} else {
						result += tokens[b.NodeType];
					}
					break;
				case ExpressionType.AndAlso:
				case ExpressionType.GreaterThan:
				case ExpressionType.GreaterThanOrEqual:
				case ExpressionType.LessThan:
				case ExpressionType.LessThanOrEqual:
				case ExpressionType.OrElse:
				case ExpressionType.Assign:
					result += tokens[b.NodeType];
					break;
				default:
					throw new NotSupportedException(
						string.Format("The binary operator '{0}' is not supported", b.NodeType));
			}
			result += right;
			// Only or is wrapped, so it keeps its grouping when joined by and: (x.A == 1 || x.B ==
			// 2) && x.C == 3 gives "(A = '1' or B = '2') and C = '3'". An and nested inside an or
			// relies on SQL evaluating and before or, as C# does.
			return b.NodeType == ExpressionType.OrElse ? "(" + result + ")" : result;
		}
		
		private string VisitExpression(Expression expression)
		{
			string result = "";
			switch (expression.NodeType) {
				// A member-init renders as empty text.
				case ExpressionType.MemberInit:
					break;
				case ExpressionType.MemberAccess:
					MemberExpression member = expression as MemberExpression;
					
					
					// A member read straight off the lambda parameter is a column: it becomes its
					// MapTo name, or the member name when the member is not in dictColumn.
					if (member.Expression.NodeType == ExpressionType.Parameter)
					{
						string fieldName = member.Member.Name;
						if(dictColumn.ContainsKey(fieldName)) {
							result = dictColumn[fieldName].MapTo;
						} else{
							result = fieldName;
						}
					}
					else if (member.Expression.NodeType == ExpressionType.MemberAccess)
					{
						// Anything else is a captured value, for example a local variable held in
						// a closure. It is evaluated now, and its member is read by reflection.
						// DeclaredOnly means an inherited member on the container type is not
						// found.
						object container = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
						object value = container.GetType().InvokeMember(member.Member.Name,
						                                                BindingFlags.Instance
						                                                | BindingFlags.GetProperty
						                                                | BindingFlags.GetField
						                                                | BindingFlags.Public
						                                                | BindingFlags.NonPublic
						                                                | BindingFlags.DeclaredOnly,
						                                                null,
						                                                container, null);
						
						result += Literal(value);
					}
					else if (member.Expression.NodeType == ExpressionType.Constant)
					{
						object container = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
						object value = container.GetType().InvokeMember(member.Member.Name,
						                                                BindingFlags.Instance | BindingFlags.GetProperty
						                                                | BindingFlags.GetField | BindingFlags.Public
						                                                | BindingFlags.NonPublic
						                                                | BindingFlags.DeclaredOnly,
						                                                null, container, null);
						
						result += Literal(value);
					}
					else if (member.Expression.NodeType == ExpressionType.Call)
					{
						object container = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
						object value = container.GetType().InvokeMember(member.Member.Name,
						                                                BindingFlags.Instance | BindingFlags.GetProperty
						                                                | BindingFlags.GetField | BindingFlags.Public
						                                                | BindingFlags.NonPublic
						                                                | BindingFlags.DeclaredOnly,
						                                                null, container, null);
						result += Literal(value);
					}
					break;
				case ExpressionType.Constant:
					// Only the table's own root constant has this type, and it renders as the
					// table name.
					if (expression.Type == this.GetType()) result = tableName;
					else
					{
						if (((ConstantExpression)expression).Value == null) {
							result = " NULL ";
						} else {
							// Other constants are always quoted text from ToString, so 3 becomes
							// '3' here; Literal instead leaves captured numbers bare in the
							// invariant culture.
							result = "'" + EscapeLiteral(((ConstantExpression)expression).Value.ToString())+"'";
						}
					}
					break;
				case ExpressionType.AndAlso:
				case ExpressionType.Equal:
				case ExpressionType.GreaterThan:
				case ExpressionType.GreaterThanOrEqual:
				case ExpressionType.LessThan:
				case ExpressionType.LessThanOrEqual:
				case ExpressionType.NotEqual:
				case ExpressionType.OrElse:
				case ExpressionType.Assign:
					result = VisitBinaryExpression(expression as BinaryExpression);
					break;
				case ExpressionType.Not:
					// Negation wraps the whole operand, so !x.Active && ... only negates the first
					// operand's text.
					result = string.Format(" NOT ({0})", VisitExpression(((UnaryExpression)expression).Operand));
					break;
				case ExpressionType.Call:
					result = VisitMethodCall((MethodCallExpression)expression);
					break;
				case ExpressionType.Lambda:
					// Lets callers pass whole predicate lambdas, including the quoted lambda
					// argument of a Queryable call.
					result = VisitExpression(((LambdaExpression)expression).Body);
					break;
				case ExpressionType.Convert:
					// Casts are dropped and the operand alone is rendered, as in a nullable
					// comparison x.Age == n, where the compiler wraps one side in Convert.
					result = VisitExpression(((UnaryExpression)expression).Operand);
					break;
				default:
					throw new NotSupportedException(string.Format("The expression '{0}' is not supported",
					                                              expression.ToString()));
			}
			return result;
		}
		
		
		private string VisitMethodCall(MethodCallExpression expression)
		{
			string result = "";
			
			if (expression.Method.Name == "StartsWith") {
				// The string method must be called on a member, or this cast throws; when that
				// member belongs to the lambda parameter, ce is null and the argument is evaluated
				// locally.
				ConstantExpression ce = ((MemberExpression)expression.Object).Expression as ConstantExpression;
				if (ce == null) {
					object value = Expression.Lambda(expression.Arguments[0]).Compile().DynamicInvoke();
					// For example x.Name.StartsWith("Ab") renders " Name like 'Ab%'"; EndsWith and
					// Contains below differ only in where the % goes.
					result += string.Format(" {0} like '{1}%'", VisitExpression(expression.Object), EscapeLiteral(value));
				} else {
					object value = ((((MemberExpression)expression.Object).Member as FieldInfo) != null)? (((MemberExpression)expression.Object).Member as FieldInfo).GetValue(ce.Value): (((MemberExpression)expression.Object).Member as PropertyInfo).GetValue(ce.Value);
					result += string.Format(" {0} like '{1}%'", VisitExpression(expression.Object), EscapeLiteral(value));
				}
			}
			else if (expression.Method.Name == "EndsWith") {
				ConstantExpression ce = ((MemberExpression)expression.Object).Expression as ConstantExpression;
				if (ce == null) {
					object value = Expression.Lambda(expression.Arguments[0]).Compile().DynamicInvoke();
					result += string.Format(" {0} like '%{1}'", VisitExpression(expression.Object), EscapeLiteral(value));
				} else {
					object value = ((((MemberExpression)expression.Object).Member as FieldInfo) != null)? (((MemberExpression)expression.Object).Member as FieldInfo).GetValue(ce.Value): (((MemberExpression)expression.Object).Member as PropertyInfo).GetValue(ce.Value);
					result += string.Format(" {0} like '%{1}'", VisitExpression(expression.Object), EscapeLiteral(value));
				}
			}
			else if (expression.Method.Name == "Contains") {
				ConstantExpression ce = ((MemberExpression)expression.Object).Expression as ConstantExpression;
				if (ce == null) {
					object value = Expression.Lambda(expression.Arguments[0]).Compile().DynamicInvoke();
					result += string.Format(" {0} like '%{1}%'", VisitExpression(expression.Object), EscapeLiteral(value));
				} else {
					object value = ((((MemberExpression)expression.Object).Member as FieldInfo) != null)? (((MemberExpression)expression.Object).Member as FieldInfo).GetValue(ce.Value): (((MemberExpression)expression.Object).Member as PropertyInfo).GetValue(ce.Value);
					result += string.Format(" {0} like '%{1}%'", VisitExpression(expression.Object), EscapeLiteral(value));
				}
			}
			else if (expression.Method.Name == "IsNullOrEmpty") {
				Expression exp = expression.Arguments[0];
				// string.IsNullOrEmpty(x.Name) becomes " (Name IS NULL OR Name = '') ".
				result = string.Format(" ({0} IS NULL OR {0} = '') ", VisitExpression(exp));
			} else {
				if (expression.Method.DeclaringType == typeof(Queryable)) {
					// The source is rendered first, so clauses pile up left to right after the
					// table name; any other Queryable method adds nothing beyond its source's
					// text.
					result = VisitExpression(expression.Arguments[0]);
					if (expression.Method.Name == "Where") {
						// Arguments[1] is a Quote node around the lambda, which is why the operand
						// is unwrapped.
						result = result + " where " + VisitExpression(((UnaryExpression)expression.Arguments[1]).Operand);
					}
					else if (expression.Method.Name == "OrderBy")
					{
						result += string.Format(" order by {0} ", VisitExpression(((UnaryExpression)expression.Arguments[1]).Operand));
					}
					else if (expression.Method.Name == "OrderByDescending")
					{
						result += string.Format(" order by {0} desc", VisitExpression(((UnaryExpression)expression.Arguments[1]).Operand));
					}
					else if (expression.Method.Name == "Max")
					{
						result = " max( " + VisitExpression(((UnaryExpression)expression.Arguments[1]).Operand) + ") from " + result;
					}
					else if (expression.Arguments.Count == 2 && new[] { "First", "FirstOrDefault", "Single", "SingleOrDefault", "Any", "Count" }.Contains(expression.Method.Name))
					{
						MethodCallExpression source = expression.Arguments[0] as MethodCallExpression;
						// The predicate is joined with and after an existing Where, so Where(x =>
						// x.A == 1).Count(x => x.B == 2) renders "items where A = '1' and B =
						// '2'".
						result += (source != null && source.Method.Name == "Where" ? " and " : " where ")
							+ VisitExpression(((UnaryExpression)expression.Arguments[1]).Operand);
					}
				}
				else {
					// Other calls, such as a method on a captured date, are run locally and
					// inlined through Literal, so the call must not depend on the lambda
					// parameter.
					object value = Expression.Lambda(expression).Compile().DynamicInvoke();
					result += Literal(value);
				}
			}
			return result;
		}

		/// <summary>
		/// Mapping for one entity member: Field tells a field from a property, and MapTo is the
		/// column name, which equals Name when no mapping is given.
		/// </summary>
		class ColumnInfo {
			public bool IsKey {
				get {
					return isKey;
				}
				set {
					isKey = value;
				}
			}

			public System.Type DataType {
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
		
		/// <summary>
		/// Called from the static constructor. A second call appends every member to columns again,
		/// while dictColumn entries are only overwritten.
		/// </summary>
		public static void GetMemberInfo() {
			Type t = typeof(T);
			foreach(Attribute attr in t.GetCustomAttributes(true)) {
				TableAttribute ta = attr as TableAttribute;
				
				if(ta != null) {
					// When several TableAttributes are present the last one wins; with none,
					// tableName stays null.
					tableName = ta.TableName;
				}
			}
			
			PersistentAttribute pa;
			foreach(PropertyInfo pi in t.GetProperties()) {
				bool isPersistent  = false;
				foreach(Attribute attr in pi.GetCustomAttributes(typeof(PersistentAttribute), true)) {
					pa = attr as PersistentAttribute;
					if(pa != null) {
						isPersistent = true;
						// A member whose PersistentAttribute has Persistent false is left out
						// entirely, and a single key member anywhere makes the table writable.
						if(pa.Persistent) {
							if(pa.IsKey) isReadonly = false;
							ColumnInfo info = 
								new ColumnInfo(false, pi.Name, pa.MapTo, pi.PropertyType,pa.IsKey);
							
							columns.Add(info);
							dictColumn[info.Name] = info;
						}
					}
				}
				// A public property without the attribute still maps, under its own name and as a
				// non-key column.
				if(!isPersistent) {
						ColumnInfo info = 
							new ColumnInfo(false, pi.Name, pi.PropertyType,false);
						
						columns.Add(info);
						dictColumn[info.Name] = info;
				}
			}
			// Public fields follow the same rules as properties, with Field set to true so later
			// readers use field access.
			foreach(FieldInfo fi in t.GetFields()) {
				bool isPersistent  = false;
				foreach(Attribute attr in fi.GetCustomAttributes(true)) {
					pa = attr as PersistentAttribute;
					if(pa != null) {
						isPersistent = true;
						if(pa.Persistent) {
							if(pa.IsKey) isReadonly = false;
							ColumnInfo info = 
								new ColumnInfo(true, fi.Name, pa.MapTo, fi.FieldType,pa.IsKey);
							
							columns.Add(info);
							dictColumn[info.Name] = info;
						}
					}
				}
				if(!isPersistent) {
						ColumnInfo info = 
							new ColumnInfo(true, fi.Name, fi.FieldType,false);
						
						columns.Add(info);
						dictColumn[info.Name] = info;
				}
			}
		}
		
		public Table() {
			// The table is the root constant of every query tree built from it; db stays null
			// here, although the query and command methods all call it.
			expression = Expression.Constant(this);
		}
		
		public  Table(IDbContext db) {
			this.db = db;
			expression = Expression.Constant(this);
		}
	}
}
