/*
 * Wraps HttpClient so every send is reported to pluggable web loggers through one log item per
 * call. A send initializes new loggers, resolves the URI, lets enabled loggers see the request,
 * times the base send, then hands them either the error or the response and finally a processed
 * notice. SendProcessAndGetResultAsync adds a parsing step: an async-local flag holds back that
 * processed notice, the body is parsed by named processors into ParsedHttpResponse, parse time and
 * results go onto the same log item, and only then is the notice sent. A logger that throws in any
 * phase is disabled and the call goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using TG.Helpers;
using WebLogBase;

namespace LoggedHttp
{
    public class LoggedHttpClient : HttpClient
    {
        private static readonly ILogger Logger = Log.ForContext(typeof(LoggedHttpClient));

        private static readonly HttpRequestOptionsKey<IWebLoggingItem> LogItemKey = new HttpRequestOptionsKey<IWebLoggingItem>("LoggedHttp.LogItem");
        /// <summary>
        /// Kept in AddLogger order; each phase runs over the loggers whose Enabled flag is set at
        /// that moment, so a logger disabled mid-call misses the remaining phases.
        /// </summary>
        private readonly List<IWebLogger> _loggers = new List<IWebLogger>();
        /// <summary>
        /// Loggers whose InitAsync has completed; a logger whose InitAsync throws is not added, so
        /// the exception reaches the current caller and the next send tries it again.
        /// </summary>
        private readonly HashSet<IWebLogger> _initializedLoggers = new HashSet<IWebLogger>();
        /// <summary>
        /// Set only by SendProcessAndGetResultAsync around its inner send; being async-local, the
        /// true value flows into that awaited SendAsync but not into sends running on other flows
        /// of the same client.
        /// </summary>
        private readonly AsyncLocal<bool> _dontLogProcessed = new AsyncLocal<bool>();
        
        public bool LogResponseContent { get; private set; }
        public string CallContextId { get; }
        public IExternalSessionDescriptor Session { get; }
        public string Name { get; private set; }
        public IReadOnlyCollection<IWebLogger> Loggers => _loggers;
        /// <summary>
        /// A null handler is replaced by a new HttpClientHandler, which the base client then owns
        /// and disposes along with itself.
        /// </summary>
        public LoggedHttpClient(Uri baseUri, HttpClientHandler handler, IExternalSessionDescriptor session, bool logResponseContent, string callContextId = null, string name = null) : base(handler ?? new HttpClientHandler())
        {
            LogResponseContent = logResponseContent;
            CallContextId = callContextId;
            Session = session;
            BaseAddress = baseUri;
            Name = name;
        }

        public override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Runs before anything else and covers disabled loggers too; a logger already in the
            // set is skipped.
            foreach (var logger in _loggers)
            {
                if (_initializedLoggers.Contains(logger))
                {
                    continue;
                }

                await logger.InitAsync().ConfigureAwait(false);
                _initializedLoggers.Add(logger);
            }

            // Called on every send, whether or not any logger is enabled, so Session has to be
            // set.
            Session.BeforeNextCall();
            // A relative URI is resolved against BaseAddress here, as HttpClient does for the
            // send, so loggers see the full URI.
            if (request.RequestUri != null && !request.RequestUri.IsAbsoluteUri && BaseAddress != null)
                request.RequestUri = new Uri(BaseAddress, request.RequestUri);

            // Each call gets a log item of its own, made only when at least one logger is
            // enabled; it is shared by all later steps of this call, SendProcessAndGetResultAsync's
            // parsing included, through the request's options, so overlapping calls keep theirs.
            IWebLoggingItem logItem = null;
            // The title joins Name with the path and query: name Orders and a resolved path
            // /v1/items?id=5 give "Orders (/v1/items?id=5)"; a null Name leaves just "
            // (/v1/items?id=5)".
            if (_loggers.Count(x => x.Enabled) > 0)
                logItem = new HttpCallLogItem(Session, CallContextId, $"{Name} ({request.RequestUri?.PathAndQuery})");

            if (logItem != null)
            {
                request.Options.Set(LogItemKey, logItem);
                // Passes the client's response-content setting to the loggers through the item's
                // bucket; the response body is still read below either way.
                logItem.LoggersBucket["LogResponse"] = LogResponseContent;
                logItem.Url = request.RequestUri?.ToString();
                logItem.SoapAction = request.RequestUri?.LocalPath;
                
                // The body is read once and handed to every logger as a string; AccessTime is
                // stamped only after this read.
                string requestContent = request.Content != null ? await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false) : null;
                logItem.AccessTime = DateTime.UtcNow;

                // ToArray starts every enabled logger's call before any is awaited, so they run
                // side by side; each catches its own exception, so WhenAll never fails because of
                // a logger.
                var loggerTasks = _loggers.Where(logger => logger.Enabled).Select(async l =>
                {
                    try
                    {
                        await l.BeforeRequestAsync(logItem, request, requestContent).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        l.Enabled = false;
                        Logger.Error(e, "Logger {Logger} disabled after BeforeRequestAsync call", l.GetType().Name);
                    }
                }).ToArray();
                await Task.WhenAll(loggerTasks).ConfigureAwait(false);
            }

            // The stopwatch covers only the base send, not logger work before or after it.
            var checkpoint = Stopwatch.StartNew();
            HttpResponseMessage response = null;
            Exception exception = null;
            try
            {
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                checkpoint.Stop();
                if (logItem != null)
                    logItem.CallDuration = checkpoint.ElapsedMilliseconds;
            }
            catch (Exception e)
            {
                checkpoint.Stop();
                // The exception, cancellation included, is held so loggers get ErrorAsync with it
                // before it is rethrown; no response exists in this case.
                exception = e;
            }

            if (logItem != null)
            {
                logItem.CallDuration = checkpoint.ElapsedMilliseconds;

                if (exception != null)
                {
                    logItem.Error = "Http request error";
                    logItem.Exception = exception;
                    var loggerTasks = _loggers.Where(logger => logger.Enabled).Select(async l =>
                    {
                        try
                        {
                            await l.ErrorAsync(logItem).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            l.Enabled = false;
                            Logger.Error(e, "Logger {Logger} disabled after ErrorAsync call", l.GetType().Name);
                        }
                    }).ToArray();
                    await Task.WhenAll(loggerTasks).ConfigureAwait(false);
                }
                else
                {
                    // Read with CancellationToken.None so logging still gets the body after the
                    // caller's token is cancelled; the base send buffers content by default, so
                    // later parsing can read it again.
                    string responseContent = response?.Content != null ? await response.Content.ReadAsStringAsync(CancellationToken.None).ConfigureAwait(false) : null;
                    var loggerTasks = _loggers.Where(logger => logger.Enabled).Select(async l =>
                    {
                        try
                        {
                            await l.ResponseReceivedAsync(logItem, response, responseContent).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            l.Enabled = false;
                            Logger.Error(e, "Logger {Logger} disabled after ResponseReceivedAsync call", l.GetType().Name);
                        }
                    }).ToArray();
                    await Task.WhenAll(loggerTasks).ConfigureAwait(false);
                    if (response != null)
                    {
                        // A non-success status is still a received response here, not an error;
                        // IsOk is left unset when no response came back.
                        logItem.IsOk = response.IsSuccessStatusCode;
                        // Skipped when SendProcessAndGetResultAsync drives this send, since that
                        // method sends the notice itself after parsing.
                        if (!_dontLogProcessed.Value)
                            await LogProcessedAsync(logItem, response).ConfigureAwait(false);
                    }
                }
            }

            // Rethrown only after the loggers have run; with no enabled logger it comes straight
            // after the send.
            if (exception != null) throw exception;

            return response ?? throw new InvalidOperationException("HttpResponseMessage is null");
        }

        /// <summary>
        /// A null processor map is treated as empty, which makes the parse yield the raw body under
        /// the empty key. On success the response is not disposed here and stays reachable through
        /// the result's HttpResponse.
        /// </summary>
        public async Task<ParsedHttpResponse> SendProcessAndGetResultAsync(HttpRequestMessage request, Dictionary<string, HttpResponseProcessorBase> httpProcessors, CancellationToken ct)
        {
            if (httpProcessors == null) httpProcessors = new Dictionary<string, HttpResponseProcessorBase>();

            Logger.Verbose("LoggedHttpClient before sending");

            try
            {
                // Set before the send so the inner SendAsync leaves the processed notice to this
                // method.
                _dontLogProcessed.Value = true;
                var response = await SendAsync(request, ct).ConfigureAwait(false);
                // Finds the item SendAsync stored; logItem stays null when no logger was enabled,
                // and every later logging step is then skipped.
                request.Options.TryGetValue(LogItemKey, out var logItem);

                Logger.Verbose("LoggedHttpClient after response receiving");

                // Times parsing only; the value becomes DeserializationDuration.
                var stopwatch = Stopwatch.StartNew();
                ParsedHttpResponse result;

                try
                {
                    // A parse failure is reported to loggers as an error, the response is released
                    // and the error rethrown; in that case ProcessedAsync is never called for this
                    // request.
                    result = await ParsedHttpResponse.CreateAsync(httpProcessors, response, ct).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (logItem != null)
                    {
                        await LogErrorAsync(logItem, "Response parse error", e).ConfigureAwait(false);
                    }

                    // Released because the caller gets no result through which to reach the
                    // response.
                    response.Dispose();
                    throw;
                }

                stopwatch.Stop();
                if (logItem != null)
                {
                    logItem.DeserializationDuration = stopwatch.ElapsedMilliseconds;
                }

                Logger.Verbose("LoggedHttpClient after response parsing");

                if (logItem != null)
                {
                    // The parsed result is attached so ProcessedAsync sees both the call data and
                    // the parsed values.
                    logItem.OptionalValues = result;
                    await LogProcessedAsync(logItem, response).ConfigureAwait(false);
                }

                return result;
            }
            finally
            {
                // Reset in finally so a failed or cancelled send does not leave later plain
                // SendAsync calls of this flow without their processed logging.
                _dontLogProcessed.Value = false;
            }
        }

        /// <summary>
        /// Sends the final notice of a call, from SendAsync for plain sends or from
        /// SendProcessAndGetResultAsync after a successful parse.
        /// </summary>
        private async Task LogProcessedAsync(IWebLoggingItem logItem, HttpResponseMessage response)
        {
            if (logItem == null) return;
            var loggerTasks = _loggers.Where(logger => logger.Enabled).Select(async l =>
            {
                try
                {
                    await l.ProcessedAsync(logItem).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    l.Enabled = false;
                    Logger.Error(e, "Logger {Logger} disabled after Processed call", l.GetType().Name);
                }
            }).ToArray();
            await Task.WhenAll(loggerTasks).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Used for parse failures; it overwrites any Error and Exception already on the item and
        /// does not check logItem for null, so callers check first.
        /// </summary>
        private async Task LogErrorAsync(IWebLoggingItem logItem, string error, Exception e)
        {
            logItem.Error = error;
            logItem.Exception = e;
            var loggerTasks = _loggers.Where(logger => logger.Enabled).Select(async l =>
            {
                try
                {
                    await l.ErrorAsync(logItem).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    l.Enabled = false;
                    Logger.Error(ex, "Logger {Logger} disabled after ErrorAsync call", l.GetType().Name);
                }
            }).ToArray();
            await Task.WhenAll(loggerTasks).ConfigureAwait(false);
        }
        /// <summary>
        /// Adding the same logger twice lists it twice, so it gets each phase twice while the set
        /// check keeps InitAsync to its first entry.
        /// </summary>
        public void AddLogger(IWebLogger logger)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            _loggers.Add(logger);
        }
    }

    /// <summary>
    /// Maps each processor key to the name and value pairs it extracted; Ok and HttpResponse mirror
    /// the response it was built from.
    /// </summary>
    public class ParsedHttpResponse : Dictionary<string, List<KeyValuePair<string, string>>>
    {
        public bool Ok { get; private set; }
        public HttpResponseMessage HttpResponse { get; private set; }

        private ParsedHttpResponse(HttpResponseMessage response)
        {
            Ok = response.IsSuccessStatusCode;
            HttpResponse = response;
        }

        public static async Task<ParsedHttpResponse> CreateAsync(
            Dictionary<string, HttpResponseProcessorBase> httpProcessors,
            HttpResponseMessage response,
            CancellationToken ct)
        {
            var result = new ParsedHttpResponse(response);

            // With no processors the whole body becomes one unnamed pair under the empty key, so a
            // body "{}" gives [""] = [("", "{}")].
            if (httpProcessors == null || httpProcessors.Count == 0)
            {
                result.Add(string.Empty,
                    new List<KeyValuePair<string, string>>(1)
                    {
                        new KeyValuePair<string, string>("",
                            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                    });
            }

            // Processors run one after another in the map's enumeration order, each reading from
            // the response itself.
            if (httpProcessors != null)
                foreach (var proc in httpProcessors)
                    if (!result.ContainsKey(proc.Key))
                        result.Add(proc.Key, await proc.Value.GetDataAsStringAsync(response, ct).ConfigureAwait(false));

            return result;
        }

        /// <summary>
        /// Joins the values of the named entry and drops blank ones: values "a", " ", "b" give
        /// "a\nb" with the default separator. An unknown name throws KeyNotFoundException from the
        /// dictionary indexer.
        /// </summary>
        public string GetAsIneField(string name, string separator = "\n")
        {
            return string.Join(separator, this[name].Where(x => !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Value));
        }
    }
}
