/*
 * Runs SQL against MySQL over one connection, opened at construction with the given connection
 * string or else the connection_string setting. Statements either bind '?' placeholders as named
 * parameters, or have their values written in as literal text and wait in a buffer that goes out
 * as one multi-statement batch. Select and SelectMultiple flush that buffer first, so reads see
 * queued writes, and Dispose sends what is left before it closes the connection. Every execute and
 * select method catches exceptions and passes only the message to an optional logger, so failures
 * show up as empty or partial results instead of throws.
 */
using System.Data;
using MySql.Data.MySqlClient;
using System.Dynamic;
using System.Collections.Generic;
using Privoza.Helpers;
using System;
using System.Data.Common;
using System.Text;

namespace Privoza.Facilities
{
    public sealed class Database : IDisposable
    {
        private readonly MySqlConnection _db;
        private bool _disposed = false;
        private StringBuilder _buffer;

        public Database(string connectionString = null)
        {
            (_db, _buffer) = (new MySqlConnection(GenericExtensions.Coalesce(connectionString, SystemSettings.Settings.connection_string)), new StringBuilder { });
            _db.Open();
        }

        /// <summary>
        /// Each read of Open builds and opens a new connection, which the caller must dispose.
        /// </summary>
        public static Database Open => new Database();

        public void Close()
            => _db.Close();

        private DbCommand Command(string sql)
            => new MySqlCommand(sql, _db) { CommandTimeout = 86400 };

        private DbCommand Command(string sql, object[] args)
        {
            var cmd = Command(sql);
            var key = 0;
            int index;
            while ((index = sql.IndexOf("?")) > -1)
            {
                var name = "@p" + key;
                sql = sql.Substring(0, index) + name + sql.Substring(index + 1);
                var value = args[key];
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = name;
                // A DBDate is bound as its yyyy-MM-dd text.
                parameter.Value = value is DBDate ? ((DBDate)value).Date.ToString("yyyy-MM-dd") : (value ?? DBNull.Value);
                cmd.Parameters.Add(parameter);
                key++;
            }
            cmd.CommandText = sql;
            return cmd;
        }

        /// <summary>
        /// Reopens a closed or broken connection, so commands still run after Close().
        /// </summary>
        private void EnsureOpen()
        {
            if (_db.State == System.Data.ConnectionState.Closed || _db.State == System.Data.ConnectionState.Broken) _db.Open();
        }

        public void Execute(string sql, Action<string> logger = null, params object[] args)
        {
            // Errors are swallowed, so without a logger a failed statement leaves no trace.
            try
            {
                EnsureOpen();
                Command(sql, args).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (logger != null) logger(ex.Message);
            }
        }

        public void ExecuteRaw(string sql, Action<string> logger = null)
        {
            try
            {
                EnsureOpen();
                Command(sql).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (logger != null) logger(ex.Message);
            }
        }

        /// <summary>
        /// Gives one DBRow per row, keyed by column name; a later column with the same name
        /// overwrites an earlier one. On error it returns the rows read so far.
        /// </summary>
        public DBResult Select(string sql, Action<string> logger = null, params object[] args)
        {
            var result = new DBResult();
            try
            {
                EnsureOpen();
                // Queued Buffer statements run before the read so that it sees their changes.
                Flush(logger);
                var cmd = Command(sql, args);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var row = new DBRow();
                    var fields = row as IDictionary<string, object>;
                    for (var i = 0; i < reader.FieldCount; i++)
                        fields[reader.GetName(i)] = reader.GetValue(i);
                    result.Add(row);
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                if (logger != null) logger(ex.Message);
            }

            return result;
        }

        public List<DBResult> SelectMultiple(string sql, Action<string> logger = null, params object[] args)
        {
            var result = new List<DBResult>();
            try
            {
                EnsureOpen();
                Flush(logger);
                var cmd = Command(sql, args);
                using var reader = cmd.ExecuteReader();
                // The do-while reads the first result set before calling NextResult, so each
                // result set, empty ones too, adds one DBResult in order.
                do
                {
                    var grid = new DBResult();
                    while (reader.Read())
                    {
                        var row = new DBRow();
                        var fields = row as IDictionary<string, object>;
                        for (var i = 0; i < reader.FieldCount; i++)
                            fields[reader.GetName(i)] = reader.GetValue(i);
                        grid.Add(row);
                    }
                    result.Add(grid);
                } while (reader.NextResult());
                reader.Close();
            }
            catch (Exception ex)
            {
                if (logger != null) logger(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Queues a statement with its values written in by Interpolate. The size check runs before
        /// appending, so the batch is sent once it has reached the limit, and it can pass the limit
        /// by the newest statement.
        /// </summary>
        public void Buffer(string sql, Action<string> logger, params object[] args)
        {
            if (_buffer.Length >= 32505856) { ExecuteRaw(_buffer.ToString(), logger); _buffer.Clear(); };
            _buffer.Append(Interpolate(sql, args) + ";");
        }

        public void Flush(Action<string> logger)
        {
            if (_buffer.Length > 0) { ExecuteRaw(_buffer.ToString(), logger); _buffer.Clear(); }
        }

        /// <summary>
        /// Sends the remaining buffer without a logger and closes the connection. It then sets
        /// _disposed so later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_buffer.Length > 0) ExecuteRaw(_buffer.ToString());
                Close();
                _disposed = true;
            }
        }

        /// <summary>
        /// Replaces each '?', in order, with an SQL literal: strings are quoted with backslashes
        /// and single quotes doubled, DBDate becomes 'yyyy-MM-dd', DateTime becomes 'yyyy-MM-dd
        /// HH:mm:ss', null becomes NULL, and anything else uses ToString().
        /// </summary>
        private string Interpolate(string sql, params object[] args)
        {
            var key = 0;
            // The search goes on after the value just put in, so a '?' inside a value stays.
            var from = 0;
            int index;
            while ((index = sql.IndexOf("?", from)) > -1)
            {
                // rest counts the characters after the '?', which the replacement leaves
                // unchanged. Example: "a=? and b=?" with "x?" gives rest 8. The new text "a='x?'
                // and b=?" is 14 long, so from becomes 6, just past the closing quote.
                var rest = sql.Length - index - 1;
                sql = sql.Substring(0, index) +
                    (args[key] is string ? "'" + ((string)args[key]).Replace("\\", "\\\\").Replace("'", "''") + "'" :
                    (args[key] is DBDate ? "'" + ((DBDate)args[key]).Date.ToString("yyyy-MM-dd") + "'" :
                    (args[key] is DateTime ? "'" + ((DateTime)args[key]).ToString("yyyy-MM-dd HH:mm:ss") + "'" : args[key]?.ToString() ?? "NULL"))) +
                    sql.Substring(index + 1);
                from = sql.Length - rest;
                key++;
            }
            return sql;
        }
    }
}
