/*
 * Reads a response body as text and returns one name/value pair for each regex match. Without a
 * regex, it returns the whole body as a single pair named FullBody. The base class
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
    /// <summary>
    /// Processor that extract some entity id from a body text
    /// Finds all occurrences in the received text
    /// </summary>
    public class HttpResponseBodyMultiRegExProcessor : HttpResponseProcessorBase
    {
        private static readonly ILogger Logger = Log.ForContext<HttpResponseBodyMultiRegExProcessor>();

        public Regex Regex
        {
            get; private set;
        }

        /// <summary>
        /// A null or whitespace template leaves Regex null, which switches to returning the whole
        /// body.
        /// </summary>
        public HttpResponseBodyMultiRegExProcessor(string regExTemplate, RegexOptions options = RegexOptions.Multiline):
            base(ContentTypeEnum.Body)
        {
            if (!String.IsNullOrWhiteSpace(regExTemplate))
                this.Regex = new Regex(regExTemplate, options);
        }

        public HttpResponseBodyMultiRegExProcessor(Regex regex):
            base(ContentTypeEnum.Body)
        {
            this.Regex = regex;
        }

        protected override async Task<List<KeyValuePair<string, string>>> OnGetDataAsStringsAsync(HttpResponseMessage response, CancellationToken ct)
        {
            Logger.Debug("Start of GetData for {Regex}", this.Regex?.ToString());
            var sw = Stopwatch.StartNew();

            List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
            
            // Reads the whole body into memory before matching.
            var data = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (Regex!=null)
            {
                MatchCollection matches = Regex.Matches(data);
                foreach (Match match in matches)
                {
                    var foundData = match.Value;

                    // A named "value" group wins. Otherwise a single numbered group is used when
                    // it matched, since Groups.Count of 2 means group 0 plus one more. For
                    // example, id=(\d+) on "id=42" yields "42". Named groups also count, so
                    // (?<name>\w+)=(\d+) has three groups and falls back to the whole match.
                    if (match.Groups["value"].Success)
                        foundData = match.Groups["value"].Value;
                    else if (match.Groups.Count == 2 && match.Groups[1].Success)
                        foundData = match.Groups[1].Value;

                    // The name stays empty unless a "name" group matched.
                    var name = String.Empty;
                    if (match.Groups["name"].Success)
                    {
                        name = match.Groups["name"].Value;
                    }

                    ret.Add(new KeyValuePair<string, string>(name, foundData));
                }
            }
            else
            {
                ret.Add(new KeyValuePair<string, string>( "FullBody", data));
            }

            Logger.Debug("End of GetData for {Regex} time: {Elapsed} seconds", this.Regex?.ToString(), sw.Elapsed.TotalSeconds);
            sw.Stop();
            return ret;
        }
    }
}
