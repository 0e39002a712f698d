/*
 * Extension method that attaches a logger to a LoggedHttpClient after null checks, then returns
 * that same client so calls can be chained.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using WebLogBase;

namespace LoggedHttp
{
    public static class ClientHelpers
    {
        public static LoggedHttpClient WithLogger([NotNull]this LoggedHttpClient client, [NotNull] IWebLogger logger)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (logger == null) throw new ArgumentNullException(nameof(logger));

            client.AddLogger(logger);
            return client;
        }
    }
}
