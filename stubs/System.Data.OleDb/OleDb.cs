// Stand-in for the OLE DB provider (System.Data.OleDb) and SQL Server: the members that src/ calls,
// handed on to MySqlConnector against MariaDB. Mono's own OleDb types throw NotImplementedException,
// so these files are compiled into the library itself (src/ModuloPKI.csproj) and take their place.
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        VarBinary = 204,
        VarChar = 200
    }

    public class OleDbConnection
    {
        internal readonly MySqlConnection Connection;

        // OLE DB's "Provider" keyword names the OLE DB driver; the rest goes to the server as it is.
        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            builder.Remove("Provider");
            Connection = new MySqlConnection(builder.ConnectionString);
        }

        public void Open() { Connection.Open(); }

        public void Close() { Connection.Close(); }
    }

    public class OleDbCommand
    {
        private readonly MySqlCommand command;

        // T-SQL's WITH(NOLOCK) table hint has no MariaDB form: plain reads there take no locks anyway.
        public OleDbCommand(string sql, OleDbConnection connection)
        {
            command = new MySqlCommand(Regex.Replace(sql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase),
                                       connection == null ? null : connection.Connection);
            Parameters = new OleDbParameterCollection(command.Parameters);
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery() { return command.ExecuteNonQuery(); }

        public OleDbDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new OleDbDataReader(command.ExecuteReader(behavior));
        }
    }

    // The ? placeholders take the parameters by position, in the order they are added; names are not used.
    public class OleDbParameterCollection
    {
        private readonly MySqlParameterCollection parameters;

        internal OleDbParameterCollection(MySqlParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public OleDbParameter Add(OleDbParameter parameter)
        {
            parameters.Add(new MySqlParameter { Value = parameter.Value ?? DBNull.Value });
            return parameter;
        }

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            return Add(new OleDbParameter(parameterName, OleDbType.VarChar, 0, ParameterDirection.Input, true, 0, 0,
                                          null, DataRowVersion.Current, value));
        }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string name, OleDbType dataType, int size, ParameterDirection direction, bool isNullable,
                              byte precision, byte scale, string srcColumn, DataRowVersion srcVersion, object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class OleDbDataReader
    {
        private readonly MySqlDataReader reader;

        internal OleDbDataReader(MySqlDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read() { return reader.Read(); }

        public bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }

        public string GetString(int ordinal) { return reader.GetString(ordinal); }

        // With a null buffer, the field's whole length.
        public long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public void Close() { reader.Close(); }
    }
}
