/*
 * Sends three calls through two clients on one session and reads them back from today's child
 * table. The test needs a real PostgreSQL server named by LOGGEDHTTP_POSTGRES, and without one it
 * fails rather than skips. Dropping wscalllog first forces the first logged call to go through
 * InitAsync's creation path.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Xunit;

namespace LoggedHttp.Tests
{
    public class PostgresWebLoggerTests
    {
        [Fact]
        public async Task EachCallLandsAsOneRowInTheDaysChildTable()
        {
            var connectionString = Environment.GetEnvironmentVariable("LOGGEDHTTP_POSTGRES");
            Assert.False(string.IsNullOrEmpty(connectionString), "LOGGEDHTTP_POSTGRES must hold a PostgreSQL connection string");
            using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();
            await new NpgsqlCommand("DROP TABLE IF EXISTS wscalllog CASCADE", connection).ExecuteNonQueryAsync();

            // One session for both clients makes the sequences run 1, 2, 3 across them, and
            // filtering on it ignores rows from other runs.
            var session = new CommonSession();
            var contextId = Guid.NewGuid();
            var handler = new AnsweringHandler(request => request.RequestUri.AbsolutePath == "/fail"
                ? throw new HttpRequestException("refused")
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("pong") });
            // Only this client passes true and a call context id, so only its rows carry a
            // response and the GUID; the quiet client leaves both NULL.
            var logging = new LoggedHttpClient(new Uri("http://127.0.0.1:5000/"), handler, session, true, contextId.ToString()).WithLogger(new PostgresWebLogger(connectionString));
            var quiet = new LoggedHttpClient(new Uri("http://127.0.0.1:5000/"), handler, session, false).WithLogger(new PostgresWebLogger(connectionString));
            var day = DateTime.UtcNow.ToString("yyyyMMdd");

            await logging.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ok") { Content = new StringContent("ping") }, CancellationToken.None);
            await Assert.ThrowsAsync<HttpRequestException>(() => logging.SendAsync(new HttpRequestMessage(HttpMethod.Get, "fail"), CancellationToken.None));
            await quiet.SendAsync(new HttpRequestMessage(HttpMethod.Get, "ok"), CancellationToken.None);

            var rows = new List<string>();
            // split_part keeps the error text before the first line break, dropping the exception
            // text appended by InsertAsync. NULL columns read as DBNull, which joins as an empty
            // string. Hence "3|True||||": a GET with no content, no response kept and no context
            // id.
            var query = new NpgsqlCommand($"SELECT sequence, ok, request, response, split_part(error, E'\\n', 1), callcontextid FROM wscalllog_{day} WHERE sessionid = @sessionid ORDER BY sequence", connection);
            query.Parameters.AddWithValue("sessionid", session.SessionId);
            using (var reader = await query.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    rows.Add(string.Join("|", reader.GetInt32(0), reader.GetBoolean(1), reader[2], reader[3], reader[4], reader[5]));
                }
            }

            Assert.Equal(new[]
            {
                $"1|True|ping|pong||{contextId}",
                $"2|False|||Http request error|{contextId}",
                "3|True||||",
            }, rows);
        }
    }
}
