/*
 * Sends each URL on the command line as a GET through one LoggedHttpClient and prints whether the
 * call went well, followed by each value the two processors pulled out. All URLs share the client,
 * its session and the processor dictionary, so calls are numbered in argument order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LoggedHttp.Example
{
    /// <summary>
    /// Sends each URL in turn, prints the values its body pattern and header give, and logs every
    /// call to PostgreSQL when LOGGEDHTTP_POSTGRES holds a connection string.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // A pattern, a header name and at least one URL are needed; exit code 2 means the
            // usage was wrong.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: <body pattern> <header name> <url> [<url> ...]");
                return 2;
            }

            using (var client = new LoggedHttpClient(null, null, new CommonSession(), true))
            {
                var connectionString = Environment.GetEnvironmentVariable("LOGGEDHTTP_POSTGRES");
                // Without the variable no logger is attached, and calls go unlogged.
                if (!String.IsNullOrEmpty(connectionString))
                    client.WithLogger(new PostgresWebLogger(connectionString));

                var processors = new Dictionary<string, HttpResponseProcessorBase>
                {
                    ["body"] = new HttpResponseBodyMultiRegExProcessor(args[0]),
                    ["header"] = new HttpResponseHeadersRegExProcessor(args[1], String.Empty),
                };

                for (var i = 2; i < args.Length; i++)
                {
                    // A failed send or parse is thrown to the caller, so catching it for each URL
                    // lets the remaining URLs still run.
                    try
                    {
                        var result = await client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, args[i]), processors, CancellationToken.None).ConfigureAwait(false);
                        Console.WriteLine($"{args[i]} Ok: {result.Ok}");
                        foreach (var key in result.Keys)
                            Console.WriteLine($"  {key}: {result.GetAsIneField(key, ", ")}");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"{args[i]} error: {e.Message}");
                    }
                }
            }

            // Returns 0 even when every URL failed.
            return 0;
        }
    }
}
