/*
 * Finds one response header by name and returns name/value pairs from regex matches over its
 * values. Without a regex, it returns all values as a single pair. The base class
 * GetDataAsStringAsync caches the result for the same response.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TG.Helpers;

namespace LoggedHttp
{
    public class HttpResponseHeadersRegExProcessor : HttpResponseProcessorBase
    {
        private static readonly ILogger Logger = Log.ForContext<HttpResponseHeadersRegExProcessor>();

        public Regex Regex
        {
            get; private set;
        }

        public String HeaderName
        {
            get; private set;
        }

        /// <summary>
        /// The default options are Compiled. A null or whitespace template leaves Regex null, which
        /// makes the processor return the raw values.
        /// </summary>
        public HttpResponseHeadersRegExProcessor(string headerName, string regExTemplate, RegexOptions options = RegexOptions.Compiled) : base(ContentTypeEnum.Headers)
        {
            HeaderName = headerName;
            if (!String.IsNullOrWhiteSpace(regExTemplate))
                Regex = new Regex(regExTemplate, options);
        }

        public HttpResponseHeadersRegExProcessor(string headerName, Regex regex) : base(ContentTypeEnum.Headers)
        {
            HeaderName = headerName;
            this.Regex = regex;
        }

        protected override Task<List<KeyValuePair<string, string>>> OnGetDataAsStringsAsync(HttpResponseMessage response, CancellationToken ct)
        {
            Logger.Debug("Start of GetData for {Regex}", this.Regex?.ToString());
            var sw = Stopwatch.StartNew();

            List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
            // Response headers are checked first, and content headers only when the name is
            // missing there; Content-Type, for instance, is held on the content headers. If
            // neither has the header, the method returns an empty list.
            if (response.Headers.TryGetValues(HeaderName, out var data) || response.Content.Headers.TryGetValues(HeaderName, out data))
            {
                if (Regex!=null)
                {
                    // Multiple values are joined with newlines, so "a" and "b" become "a\nb" and
                    // the regex sees each value on its own line.
                    MatchCollection matches = Regex.Matches(String.Join("\n", data));
                    foreach (Match match in matches)
                    {
                        var foundData = match.Value;

                        // A named "value" group wins. Otherwise a single numbered group is used
                        // when it matched, and failing both, the whole match is used.
                        if (match.Groups["value"].Success)
                            foundData = match.Groups["value"].Value;
                        else if (match.Groups.Count == 2 && match.Groups[1].Success)
                            foundData = match.Groups[1].Value;

                        // Unlike the body processor, the name defaults to the header name rather
                        // than to empty.
                        var name = HeaderName;
                        if (match.Groups["name"].Success)
                        {
                            name = match.Groups["name"].Value;
                        }

                        ret.Add(new KeyValuePair<string, string>(name, foundData));
                    }
                }
                else
                {
                    // Values are joined with "; ", so "a" and "b" give "a; b".
                    ret.Add(new KeyValuePair<string, string>(HeaderName, String.Join("; ", data)));
                }
            }

            Logger.Debug("End of GetData for {Regex} time: {Elapsed} seconds", this.Regex?.ToString(), sw.Elapsed.TotalSeconds);
            sw.Stop();
            // The work is synchronous and the cancellation token is unused, so the result is
            // returned as an already completed task.
            return Task.FromResult(ret);
        }

    }


}
