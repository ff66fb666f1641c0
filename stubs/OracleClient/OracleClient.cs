// Stand-in for System.Data.OracleClient: the members that FilesToOracleUploader calls, handed on to
// PostgreSQL through Npgsql. The connection string is Npgsql's (Host=...;Database=...), and the SQL
// keeps Oracle's :name placeholders, which Npgsql takes as they are.
using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OracleClient
{
    public enum OracleType
    {
        Clob,
        DateTime,
        Number,
        VarChar
    }

    public sealed class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Npgsql;

        public OracleConnection(string connectionString)
        {
            Npgsql = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            Npgsql.Open();
        }

        public void Close()
        {
            Npgsql.Close();
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(Npgsql.BeginTransaction());
        }

        public void Dispose()
        {
            Npgsql.Dispose();
        }
    }

    public sealed class OracleTransaction
    {
        internal readonly NpgsqlTransaction Npgsql;

        internal OracleTransaction(NpgsqlTransaction transaction)
        {
            Npgsql = transaction;
        }

        public void Commit()
        {
            Npgsql.Commit();
        }

        public void Rollback()
        {
            Npgsql.Rollback();
        }
    }

    public sealed class OracleParameter
    {
        internal readonly NpgsqlParameter Npgsql;
        private readonly OracleType type;

        public OracleParameter(string name, OracleType oracleType)
        {
            type = oracleType;
            NpgsqlDbType npgsqlType = NpgsqlDbType.Varchar;
            switch (oracleType)
            {
                case OracleType.Clob: npgsqlType = NpgsqlDbType.Text; break;
                // DateTime binds as a PostgreSQL timestamp, which keeps fractions of a second,
                // while Oracle's DateTime parameter is a DATE that keeps whole seconds.
                case OracleType.DateTime: npgsqlType = NpgsqlDbType.Timestamp; break;
                case OracleType.Number: npgsqlType = NpgsqlDbType.Numeric; break;
            }
            Npgsql = new NpgsqlParameter(name, npgsqlType);
        }

        public object Value
        {
            get { return Npgsql.Value; }
            set
            {
                // Oracle turns any value bound as text into its text; Npgsql wants a string.
                bool text = type == OracleType.VarChar || type == OracleType.Clob;
                Npgsql.Value = text && value != null && value != DBNull.Value && !(value is string)
                    ? Convert.ToString(value, CultureInfo.InvariantCulture) : value;
            }
        }
    }

    public sealed class OracleParameterCollection
    {
        private readonly NpgsqlParameterCollection parameters;

        internal OracleParameterCollection(NpgsqlParameterCollection Parameters)
        {
            parameters = Parameters;
        }

        public OracleParameter Add(OracleParameter value)
        {
            parameters.Add(value.Npgsql);
            return value;
        }
    }

    public sealed class OracleCommand : IDisposable
    {
        private readonly NpgsqlCommand command;

        public OracleCommand(string commandText, OracleConnection connection, OracleTransaction tx)
        {
            command = new NpgsqlCommand(commandText, connection.Npgsql, tx == null ? null : tx.Npgsql);
            Parameters = new OracleParameterCollection(command.Parameters);
        }

        public OracleParameterCollection Parameters { get; private set; }

        public CommandType CommandType
        {
            get { return command.CommandType; }
            set { command.CommandType = value; }
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public DbDataReader ExecuteReader()
        {
            return command.ExecuteReader();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
