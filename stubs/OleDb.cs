// Stand-in for the OLE DB client (System.Data.OleDb works on Windows only): the members that
// LANVATIA.Persistent calls, handing on to System.Data.SQLite through SqliteHandOn.cs. The
// connection string's Data Source names the SQLite file; "?" markers bind by position, as in
// OLE DB. Not a real OLE DB provider.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        VarChar = 200
    }

    public class OleDbConnection : HandOnConnection
    {
        public OleDbConnection(string connectionString) : base(connectionString)
        {
        }

        public OleDbTransaction BeginTransaction() => new OleDbTransaction(Inner.BeginTransaction());
    }

    public class OleDbTransaction : HandOnTransaction
    {
        internal OleDbTransaction(SQLiteTransaction inner) : base(inner)
        {
        }
    }

    public class OleDbParameter : HandOnParameter
    {
        public OleDbParameter(string name, object value) : base(name, value)
        {
        }

        public OleDbParameter(string name, OleDbType type, int size) : base(name, null)
        {
        }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string name, object value)
        {
            OleDbParameter parameter = new OleDbParameter(name, value);
            Add(parameter);
            return parameter;
        }
    }

    public class OleDbCommand : HandOnCommand
    {
        private OleDbConnection connection;
        private OleDbTransaction transaction;

        public OleDbCommand()
        {
        }

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            CommandText = sql;
            Connection = connection;
        }

        public OleDbConnection Connection
        {
            get { return connection; }
            set { connection = value; HandOn(value); }
        }

        public OleDbTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; HandOn(value); }
        }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbDataReader ExecuteReader() => new OleDbDataReader(Read());

        /// <summary>As in OLE DB, a connection with a pending local transaction runs only commands given that transaction.</summary>
        internal void CheckTransaction()
        {
            if (Inner.Transaction == null && connection != null && !connection.Inner.AutoCommit)
                throw new InvalidOperationException("The command needs the transaction pending on its connection.");
        }

        /// <summary>Each input fills the next "?" whatever its name: SQLite binds unnamed parameters by position.</summary>
        protected override void Bind()
        {
            CheckTransaction();
            Inner.Parameters.Clear();
            foreach (OleDbParameter parameter in Parameters)
            {
                if (parameter.Direction != ParameterDirection.Output) Inner.Parameters.AddWithValue(null, parameter.Value);
            }
        }
    }

    public class OleDbDataReader : HandOnReader
    {
        internal OleDbDataReader(SQLiteDataReader inner) : base(inner)
        {
        }
    }

    public class OleDbDataAdapter : HandOnAdapter, IDisposable
    {
        public OleDbDataAdapter(OleDbCommand selectCommand) : base(new SQLiteDataAdapter(selectCommand.Inner))
        {
            SelectCommand = selectCommand;
        }

        public OleDbDataAdapter(string sql, OleDbConnection connection) : this(new OleDbCommand(sql, connection))
        {
        }

        public OleDbCommand SelectCommand { get; }

        /// <summary>The command builder reads the select's schema first, so the select needs the pending transaction too.</summary>
        public new int Update(DataTable table)
        {
            SelectCommand.CheckTransaction();
            return base.Update(table);
        }

        public bool AcceptChangesDuringFill
        {
            get { return Inner.AcceptChangesDuringFill; }
            set { Inner.AcceptChangesDuringFill = value; }
        }

        public void Dispose() => Inner.Dispose();
    }

    public class OleDbCommandBuilder : IDisposable
    {
        private readonly SQLiteCommandBuilder inner;

        public OleDbCommandBuilder(OleDbDataAdapter adapter)
        {
            inner = new SQLiteCommandBuilder(adapter.Inner);
        }

        /// <summary>Like OLE DB's, the text has a "?" for each column, in the select's column order.</summary>
        public OleDbCommand GetInsertCommand()
        {
            return new OleDbCommand { CommandText = Regex.Replace(inner.GetInsertCommand().CommandText, @"@param\d+", "?") };
        }

        public void Dispose() => inner.Dispose();
    }
}
