// Stand-in for the Oracle client (Oracle.ManagedDataAccess.Client; no Oracle server can be had
// here): the members that LANVATIA.Persistent calls, handing on to System.Data.SQLite through
// SqliteHandOn.cs. The connection string's Data Source names the SQLite file. ":name" markers bind
// by name when BindByName is true and by position when it is false, the client's default. Not a
// real client.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Varchar2 = 126
    }

    public class OracleConnection : HandOnConnection
    {
        public OracleConnection(string connectionString) : base(connectionString)
        {
        }

        public OracleTransaction BeginTransaction() => new OracleTransaction(Inner.BeginTransaction());
    }

    public class OracleTransaction : HandOnTransaction
    {
        internal OracleTransaction(SQLiteTransaction inner) : base(inner)
        {
        }
    }

    public class OracleParameter : HandOnParameter
    {
        public OracleParameter(string name, object value) : base(name, value)
        {
        }

        public OracleParameter(string name, OracleDbType type, int size) : base(name, null)
        {
        }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter Add(string name, object value)
        {
            OracleParameter parameter = new OracleParameter(name, value);
            Add(parameter);
            return parameter;
        }
    }

    public class OracleCommand : HandOnCommand
    {
        private static readonly Regex Marker = new Regex(@"'[^']*'|:([A-Za-z_]\w*)");
        private OracleConnection connection;
        private OracleTransaction transaction;

        public OracleCommand()
        {
        }

        public OracleCommand(string sql, OracleConnection connection)
        {
            CommandText = sql;
            Connection = connection;
        }

        public OracleConnection Connection
        {
            get { return connection; }
            set { connection = value; HandOn(value); }
        }

        public OracleTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; HandOn(value); }
        }

        public bool BindByName { get; set; }

        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleDataReader ExecuteReader() => new OracleDataReader(Read());

        /// <summary>
        /// The markers are read from the text in order, quoted literals aside. By name, each takes
        /// the input of its name (with or without the colon); by position, the Nth takes the Nth input.
        /// </summary>
        protected override void Bind()
        {
            Inner.Parameters.Clear();
            List<OracleParameter> inputs = Parameters.Where(x => x.Direction != ParameterDirection.Output).ToList();
            List<string> markers = Marker.Matches(CommandText).Where(m => m.Groups[1].Success)
                .Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (BindByName && inputs.Any(x => !markers.Contains(x.ParameterName.TrimStart(':'), StringComparer.OrdinalIgnoreCase)))
                throw new InvalidOperationException("ORA-01036: illegal variable name/number");
            for (int i = 0; i < markers.Count; i++)
            {
                OracleParameter parameter = BindByName
                    ? inputs.FirstOrDefault(x => string.Equals(x.ParameterName.TrimStart(':'), markers[i], StringComparison.OrdinalIgnoreCase))
                    : inputs.ElementAtOrDefault(i);
                if (parameter != null) Inner.Parameters.AddWithValue(":" + markers[i], parameter.Value);
            }
        }
    }

    public class OracleDataReader : HandOnReader
    {
        internal OracleDataReader(SQLiteDataReader inner) : base(inner)
        {
        }
    }

    public class OracleDataAdapter : HandOnAdapter, IDisposable
    {
        public OracleDataAdapter(string sql, OracleConnection connection) : base(new SQLiteDataAdapter(sql, connection.Inner))
        {
        }

        public void Dispose() => Inner.Dispose();
    }

    public class OracleCommandBuilder : IDisposable
    {
        private readonly SQLiteCommandBuilder inner;

        public OracleCommandBuilder(OracleDataAdapter adapter)
        {
            inner = new SQLiteCommandBuilder(adapter.Inner);
        }

        public void Dispose() => inner.Dispose();
    }
}
