/*
 * Stores a call's request text in BeforeRequestAsync and, when the item's LogResponse flag is
 * true, its response text in ResponseReceivedAsync. InsertAsync then writes both texts together
 * with the item's IWebLogData fields. The texts are kept under class-prefixed keys in the item's
 * LoggersBucket, so the logger itself keeps no state for each call. Each insert opens and disposes
 * its own connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Npgsql;
using Serilog;
using WebLogBase;

namespace LoggedHttp
{
    /// <summary>
    /// Logs every call as one row of the PostgreSQL table wscalllog, whose insert trigger puts it
    /// into that day's child table wscalllog_YYYYMMDD. The row is written once, when the call
    /// ends in ProcessedAsync or ErrorAsync; the request and response texts wait in the item's
    /// LoggersBucket until then.
    /// </summary>
    public class PostgresWebLogger : IWebLogger
    {
        private static readonly ILogger Logger = Log.ForContext<PostgresWebLogger>();

        /// <summary>
        /// Prefixing the keys with the class name keeps these entries apart from what other loggers
        /// put in the same bucket.
        /// </summary>
        private const string RequestKey = "PostgresWebLogger.Request";
        private const string ResponseKey = "PostgresWebLogger.Response";

        private readonly string _connectionString;

        public PostgresWebLogger(string connectionString)
        {
            this._connectionString = connectionString;
        }

        /// <summary>
        /// Starts true and nothing here reads it; the interface leaves turning off a throwing
        /// logger to the client.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Makes the table when it is missing: the trigger function first, then the table.
        /// </summary>
        public async Task InitAsync()
        {
            using (var connection = new NpgsqlConnection(this._connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Only an undefined-table error leads to creation; any other failure propagates to
                // the caller of InitAsync. The creation statements reuse the connection already
                // opened for the check.
                try
                {
                    await ExecuteAsync(connection, Constants.CheckTableExistenceSql).ConfigureAwait(false);
                }
                catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedTable)
                {
                    Logger.Information("Table wscalllog is missing, creating it");
                    await ExecuteAsync(connection, Constants.CreateInsertProcSql).ConfigureAwait(false);
                    await ExecuteAsync(connection, Constants.CreateTableSql).ConfigureAwait(false);
                }
            }
        }

        public Task BeforeRequestAsync(IWebLoggingItem item, HttpRequestMessage request, string requestContent)
        {
            item.LoggersBucket[RequestKey] = requestContent;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the response text only when the client logs response content.
        /// </summary>
        public Task ResponseReceivedAsync(IWebLoggingItem item, HttpResponseMessage response, string responseContent)
        {
            // The pattern matches only a boxed true: a missing key gives null, and false or a
            // non-bool value fails too. In those cases the response column stays NULL, as it does
            // for the quiet client in the Postgres test.
            if (item.LoggersBucket.GetValueOrDefault("LogResponse") is true)
                item.LoggersBucket[ResponseKey] = responseContent;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Failed and finished calls each write one row; the ok and error columns tell them apart.
        /// </summary>
        public Task ErrorAsync(IWebLoggingItem item)
        {
            return InsertAsync(item);
        }

        public Task ProcessedAsync(IWebLoggingItem item)
        {
            return InsertAsync(item);
        }

        private async Task InsertAsync(IWebLoggingItem item)
        {
            // The item must also implement IWebLogData, or this cast throws InvalidCastException
            // before anything is written.
            var data = (IWebLogData)item;
            using (var connection = new NpgsqlConnection(this._connectionString))
            using (var command = new NpgsqlCommand(Constants.InsertItemOnceSql, connection))
            {
                // The column is timestamp without time zone, so the time goes in as it stands.
                command.Parameters.AddWithValue("accesstime", DateTime.SpecifyKind(data.AccessTime, DateTimeKind.Unspecified));
                command.Parameters.AddWithValue("application", ValueOrNull(data.Application));
                command.Parameters.AddWithValue("url", ValueOrNull(item.Url));
                command.Parameters.AddWithValue("functionname", ValueOrNull(data.FunctionName));
                command.Parameters.AddWithValue("sessionid", ValueOrNull(data.SessionId));
                command.Parameters.AddWithValue("sequence", data.Sequence);
                command.Parameters.AddWithValue("messageid", ValueOrNull(data.MessageId));
                command.Parameters.AddWithValue("duration", data.CallDuration);
                command.Parameters.AddWithValue("ok", data.IsOk);
                command.Parameters.AddWithValue("request", ValueOrNull(item.LoggersBucket.GetValueOrDefault(RequestKey)));
                command.Parameters.AddWithValue("response", ValueOrNull(item.LoggersBucket.GetValueOrDefault(ResponseKey)));
                // A CallContextId that does not parse as a GUID, null included, stores NULL; this
                // is why row 3 in the Postgres test ends empty.
                command.Parameters.AddWithValue("callcontextid", Guid.TryParse(data.CallContextId, out var callContextId) ? callContextId : DBNull.Value);
                // callcontext and entityid are always written as NULL by this logger.
                command.Parameters.AddWithValue("callcontext", DBNull.Value);
                command.Parameters.AddWithValue("entityid", DBNull.Value);
                command.Parameters.AddWithValue("serializationduration", data.SerializationDuration);
                command.Parameters.AddWithValue("deserializationduration", data.DeserializationDuration);
                // When there is an exception, the column holds Error, a line break, then the
                // exception's ToString, e.g. "Http request error" followed by the
                // HttpRequestException text. When neither Error nor Exception is set, the column
                // is NULL.
                command.Parameters.AddWithValue("error", ValueOrNull(item.Exception == null ? item.Error : $"{item.Error}\n{item.Exception}"));

                await connection.OpenAsync().ConfigureAwait(false);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        private static async Task ExecuteAsync(NpgsqlConnection connection, string sql)
        {
            using (var command = new NpgsqlCommand(sql, connection))
            {
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Maps null to DBNull.Value so that the parameter sends SQL NULL; any other value passes
        /// through unchanged.
        /// </summary>
        private static object ValueOrNull(object value)
        {
            return value ?? DBNull.Value;
        }
    }
}
