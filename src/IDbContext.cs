/*
 * Declares the contract for a database context: raw SQL execution and queries with positional
 * arguments, DataTable-based changes, stored procedure calls, and generic insert, update, delete
 * and query operations over types that have a parameterless constructor. Transactions are opened
 * and ended through the three transaction methods, and the context is disposable so callers can
 * release it.
 */
namespace LANVATIA.Persistent
{
	using System;
	using System.Data;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	
	public interface IDbContext : IDisposable
	{
		string GetDatabaseName();
		void BeginTransaction();
		void Commit();
		void Rollback();
		
		/// <summary>
		/// The object arrays are params, so callers may pass SQL arguments inline or none at all.
		/// </summary>
		int Execute(string sql, params object[] args);
		DataTable Query(string sql, params object[] args);
		int Insert(string tableName, DataTable table);
		int Update(string tableName, DataTable data);
		/// <summary>
		/// Differs from the other DataTable update only by taking the table first and SQL second,
		/// so argument order selects the overload.
		/// </summary>
		int Update(DataTable changes, string sql);
		int Delete(string sql, DataTable table);
		object QueryScalar(string sql, params object[] args);
		
		/// <summary>
		/// The filter defaults to null, so calling it with no argument is allowed.
		/// </summary>
		Table<T> Select<T>(Expression<Func<T, bool>> expression = null) where T : new();
		T QuerySingle<T>(string sql) where T : new();
		T QuerySingle<T>(string sql, params object[] args) where T : new();
		IList<T> Query<T>() where T : new();
		IList<T> Query<T>(string sql) where T : new();
		IList<T> Query<T>(string sql, params object[] args) where T : new();
		IList<T> QueryWithPage<T>(int page, int pageSize, string sql) where T : new();
		IList<T> Query<T>(Expression<Func<T, bool>> expression) where T : new();
		List<string>[] Query_Reader(string cmd, int columncount);
		
		int CallStoreProcedure(string procedure, params object[] args);
		/// <summary>
		/// Input values go in as objects and output parameters are named by string, with results
		/// returned as strings.
		/// </summary>
		string[] CallStoreProcedure(string procedureName, object[] inParams, string[] outParams);
		
		int Insert<T>(T obj) where T : new();
		int Insert<T>(IList<T> list) where T : new();
		int Insert<T>(string table, T obj) where T : new();
		int Insert<T>(string table, IList<T> list) where T : new();
		
		int Update<T>(T obj) where T : new();
		int Update<T>(string table, T obj) where T : new();
		int Update<T>(string table, IList<T> list) where T : new();
		int Update<T>(IList<T> list) where T : new();
		/// <summary>
		/// Takes a predicate choosing rows and an expression mapping each T to its new T.
		/// </summary>
		int Update<T>(Expression<Func<T, bool>> expression, Expression<Func<T, T>> updater) where T : new();
		
		int Delete<T>(T obj) where T : new();
		int Delete<T>(string table, T obj) where T : new();
		int Delete<T>(IList<T> list) where T : new();
		int Delete<T>(string table, IList<T> list) where T : new();
		int Delete<T>(Expression<Func<T, bool>> expression) where T : new();
	}

}
