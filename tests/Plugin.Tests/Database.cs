/*
 * Helpers for the database tests. They run a statement or read one value, opening a new connection
 * for each call. They also create uniquely named tables with the layout of mem and build the
 * directdb URI the plug-in opens for such a table.
 */
using System;
using Npgsql;

namespace Plugin.Tests
{
    /// <summary>The local PostgreSQL database of scripts/setup.sh; PGHOST may point elsewhere.</summary>
    static class Database
    {
        /// <summary>
        /// Read once when the class is first used, so PGHOST must be set before any test reaches
        /// it.
        /// </summary>
        public static readonly string Host = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost";

        public static void Sql(string sql)
        {
            using (var connection = new NpgsqlConnection("Server=" + Host + ";Port=5432;User Id=tm;Password=tm;Database=tm"))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection)) command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql)
        {
            using (var connection = new NpgsqlConnection("Server=" + Host + ";Port=5432;User Id=tm;Password=tm;Database=tm"))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection)) return command.ExecuteScalar();
            }
        }

        /// <summary>A new memory table like MEM, with the given rows (src, tra, author).</summary>
        public static string NewTable(params string[] rows)
        {
            // Twelve hex digits of a new GUID, after a letter so the name is a valid identifier,
            // keep the tables of different tests apart. The tables are never dropped.
            string table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Sql("create table " + table + " (like mem including defaults)");
            // Each row is pasted as is into the VALUES list, so callers pass SQL literals that are
            // already quoted, such as 'a','b','c'.
            foreach (string row in rows) Sql("insert into " + table + "(src, tra, author) values (" + row + ")");
            return table;
        }

        public static string Uri(string table, string extra = "")
        {
            // extra is appended after the table name, so it must begin with & to add another query
            // parameter.
            return "directdb://tm:tm@" + Host + ":5432/?db=tm&table=" + table + extra;
        }
    }
}
