// Stand-in for System.Data.OleDb where there is no OLE DB provider (Mono on Linux): only the
// members the service calls, handing the SQL on to SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// ExecuteReader returns a SqliteDataReader, where the real OleDbCommand returns an
    /// OleDbDataReader.
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
        }

        public void Open() => Connection.Open();

        public void Dispose() => Connection.Dispose();
    }

    public class OleDbCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            command = new SqliteCommand(commandText, connection.Connection);
            Parameters = new OleDbParameterCollection(command);
        }

        public OleDbParameterCollection Parameters { get; }

        public SqliteDataReader ExecuteReader() => command.ExecuteReader();

        public int ExecuteNonQuery() => command.ExecuteNonQuery();

        public void Dispose() => command.Dispose();
    }

    public class OleDbParameterCollection
    {
        private readonly SqliteCommand command;

        internal OleDbParameterCollection(SqliteCommand command)
        {
            this.command = command;
        }

        // OLE DB parameters are positional (?): each value is bound unnamed, in the order added.
        public void AddWithValue(string parameterName, object value) => command.Parameters.Add(new SqliteParameter { Value = value });
    }
}
