// Stand-in for the Advantage .NET Data Provider and its database server, which no registry serves.
// It holds only what LanlaLor calls and runs the billing database on SQLite (Microsoft.Data.Sqlite);
// the connection string is SQLite's. A stored procedure is an SQL script kept by name in the table
// StoredProcedures (Name, Script) of the same database.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Advantage.Data.Provider
{
    public class AdsConnection : SqliteConnection
    {
        public AdsConnection(string connectionString) : base(connectionString)
        {
        }
    }

    public class AdsCommand : SqliteCommand
    {
        public AdsCommand(string commandText) : base(commandText)
        {
        }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override int ExecuteNonQuery()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                SqliteCommand lookup = new SqliteCommand("select Script from StoredProcedures where Name = $name", Connection);
                lookup.Parameters.AddWithValue("$name", CommandText);
                CommandText = (string)lookup.ExecuteScalar() ?? throw new InvalidOperationException("No stored procedure named " + CommandText);
            }
            // Advantage SQL ends a transaction with "commit work"; SQLite takes "commit".
            CommandText = Regex.Replace(CommandText, @"commit work\s*$", "commit");
            return base.ExecuteNonQuery();
        }
    }

    public class AdsDataAdapter : DbDataAdapter
    {
        public AdsDataAdapter(string selectCommandText, string connectionString) : this(selectCommandText, new AdsConnection(connectionString))
        {
        }

        public AdsDataAdapter(string selectCommandText, AdsConnection connection)
        {
            SelectCommand = new SqliteCommand(selectCommandText, connection);
        }
    }
}
