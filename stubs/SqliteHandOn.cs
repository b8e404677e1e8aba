// Stand-in support shared by the OLE DB and Oracle client stand-ins in this folder: the pieces of
// a client that hand their work on to System.Data.SQLite, on the SQLite file that a connection
// string names as its Data Source. Not a real provider.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Stubs
{
    public abstract class HandOnConnection : IDisposable
    {
        internal readonly SQLiteConnection Inner;

        /// <summary>Only the Data Source is handed on; provider, user and pool settings are dropped.</summary>
        protected HandOnConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SQLiteConnectionStringBuilder sqlite = new SQLiteConnectionStringBuilder { DataSource = (string)given["Data Source"] };
            Inner = new SQLiteConnection(sqlite.ConnectionString);
        }

        public void Open() => Inner.Open();
        public void Close() => Inner.Close();
        public void Dispose() => Inner.Dispose();
    }

    public abstract class HandOnTransaction : IDisposable
    {
        internal readonly SQLiteTransaction Inner;

        protected HandOnTransaction(SQLiteTransaction inner)
        {
            Inner = inner;
        }

        public void Commit() => Inner.Commit();
        public void Rollback() => Inner.Rollback();
        public void Dispose() => Inner.Dispose();
    }

    public abstract class HandOnParameter
    {
        protected HandOnParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public abstract class HandOnCommand : IDisposable
    {
        internal readonly SQLiteCommand Inner = new SQLiteCommand();

        public string CommandText
        {
            get { return Inner.CommandText; }
            set { Inner.CommandText = value; }
        }

        /// <summary>SQLite refuses anything but text here, stored procedures among them.</summary>
        public CommandType CommandType
        {
            get { return Inner.CommandType; }
            set { Inner.CommandType = value; }
        }

        protected void HandOn(HandOnConnection connection)
        {
            Inner.Connection = connection?.Inner;
        }

        /// <summary>Like the real clients, a command given a finished transaction runs without one.</summary>
        protected void HandOn(HandOnTransaction transaction)
        {
            Inner.Transaction = transaction != null && transaction.Inner.Connection != null ? transaction.Inner : null;
        }

        /// <summary>Hands the command's parameters on to the SQLite command, as this client binds them.</summary>
        protected abstract void Bind();

        protected SQLiteDataReader Read()
        {
            Bind();
            return Inner.ExecuteReader();
        }

        public int ExecuteNonQuery()
        {
            Bind();
            return Inner.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            Bind();
            return Inner.ExecuteScalar();
        }

        public void Dispose() => Inner.Dispose();
    }

    /// <summary>
    /// Only MissingSchemaAction and Update are passed on, whereas the real adapters derive from
    /// DbDataAdapter and also offer Fill and its other members.
    /// </summary>
    public abstract class HandOnAdapter
    {
        internal readonly SQLiteDataAdapter Inner;

        protected HandOnAdapter(SQLiteDataAdapter inner)
        {
            Inner = inner;
        }

        public MissingSchemaAction MissingSchemaAction
        {
            get { return Inner.MissingSchemaAction; }
            set { Inner.MissingSchemaAction = value; }
        }

        public int Update(DataTable table) => Inner.Update(table);
    }

    /// <summary>A data reader that reads through a SQLite data reader.</summary>
    public abstract class HandOnReader : DbDataReader
    {
        private readonly DbDataReader inner;

        protected HandOnReader(DbDataReader inner)
        {
            this.inner = inner;
        }

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override bool Read() => inner.Read();
        public override bool NextResult() => inner.NextResult();
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override void Close() => inner.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
