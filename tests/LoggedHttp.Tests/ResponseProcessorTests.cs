/*
 * Checks what each kind of response processor extracts by sending one GET through a fresh client
 * and reading the result under each processor's dictionary key. Results are lists of key/value
 * pairs, so one processor can yield several matches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LoggedHttp.Tests
{
    public class ResponseProcessorTests
    {
        /// <summary>
        /// Overrides nothing, to show the base class's default: the whole body under the key "".
        /// </summary>
        private class DefaultProcessor : HttpResponseProcessorBase
        {
            public DefaultProcessor() : base(ContentTypeEnum.Body)
            {
            }
        }

        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

        /// <summary>
        /// Uses a new client and session for each call; the logger is attached but never checked.
        /// </summary>
        private static Task<ParsedHttpResponse> SendAsync(HttpClientHandler handler, Dictionary<string, HttpResponseProcessorBase> processors)
        {
            var client = new LoggedHttpClient(new Uri("http://127.0.0.1:5000/"), handler, new CommonSession(), false).WithLogger(new RecordingLogger());
            return client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), processors, CancellationToken.None);
        }

        [Fact]
        public async Task BodyProcessorTakesValueGroupSingleGroupOrWholeMatch()
        {
            // On "a=1 b=2", name and value groups give (a,1) and (b,2), and a single group gives
            // its value with an empty key. Two unnamed groups give the whole match. The one-space
            // pattern is expected to give the whole body under FullBody.
            var result = await SendAsync(AnsweringHandler.Body("a=1 b=2"), new Dictionary<string, HttpResponseProcessorBase>
            {
                ["named"] = new HttpResponseBodyMultiRegExProcessor(@"(?<name>\w)=(?<value>\d)"),
                ["single"] = new HttpResponseBodyMultiRegExProcessor(@"\w=(\d)"),
                ["whole"] = new HttpResponseBodyMultiRegExProcessor(@"(\w)=(\d)"),
                ["full"] = new HttpResponseBodyMultiRegExProcessor(" "),
            });

            Assert.Equal(new[] { Pair("a", "1"), Pair("b", "2") }, result["named"]);
            Assert.Equal(new[] { Pair("", "1"), Pair("", "2") }, result["single"]);
            Assert.Equal(new[] { Pair("", "a=1"), Pair("", "b=2") }, result["whole"]);
            Assert.Equal(new[] { Pair("FullBody", "a=1 b=2") }, result["full"]);
        }

        [Fact]
        public async Task HeaderProcessorReadsOneHeader()
        {
            var handler = new AnsweringHandler(request =>
            {
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                // A header with two values, which the processors see joined.
                response.Headers.Add("X-Id", new[] { "a=1", "b=2" });
                return response;
            });

            // For matching, the values are joined with a line break, so "1\nb=(\d)" finds 2, keyed
            // by the header name. A null pattern returns the values joined by "; ". A missing
            // header gives an empty list rather than a missing key.
            var result = await SendAsync(handler, new Dictionary<string, HttpResponseProcessorBase>
            {
                ["joined"] = new HttpResponseHeadersRegExProcessor("X-Id", @"1\nb=(\d)"),
                ["named"] = new HttpResponseHeadersRegExProcessor("X-Id", @"(?<name>b)=(?<value>\d)"),
                ["plain"] = new HttpResponseHeadersRegExProcessor("X-Id", null),
                ["missing"] = new HttpResponseHeadersRegExProcessor("X-None", null),
            });

            Assert.Equal(new[] { Pair("X-Id", "2") }, result["joined"]);
            Assert.Equal(new[] { Pair("b", "2") }, result["named"]);
            Assert.Equal(new[] { Pair("X-Id", "a=1; b=2") }, result["plain"]);
            Assert.Empty(result["missing"]);
        }

        [Fact]
        public async Task ProcessorThatOverridesNothingGivesTheWholeBody()
        {
            var result = await SendAsync(AnsweringHandler.Body("<a/>"), new Dictionary<string, HttpResponseProcessorBase> { ["whole"] = new DefaultProcessor() });

            Assert.Equal(new[] { Pair("", "<a/>") }, result["whole"]);
        }

        [Fact]
        public async Task GetAsIneFieldJoinsNonBlankValues()
        {
            // The groups are "a", " " and "b"; the blank one is skipped, giving "a,b". An unknown
            // key throws KeyNotFoundException instead of returning empty.
            var result = await SendAsync(AnsweringHandler.Body("[a][ ][b]"), new Dictionary<string, HttpResponseProcessorBase> { ["g"] = new HttpResponseBodyMultiRegExProcessor(@"\[(.*?)\]") });

            Assert.Equal("a,b", result.GetAsIneField("g", ","));
            Assert.Throws<KeyNotFoundException>(() => result.GetAsIneField("absent"));
        }

        /// <summary>
        /// Reuses one processor dictionary for two responses; the second must yield 77, so no value
        /// is carried over from the first.
        /// </summary>
        [Fact]
        public async Task ProcessorReadsEachResponseAnew()
        {
            var bodies = new Queue<string>(new[] { "id=42", "other id=77" });
            var handler = new AnsweringHandler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(bodies.Dequeue()) });
            var processors = new Dictionary<string, HttpResponseProcessorBase> { ["id"] = new HttpResponseBodyMultiRegExProcessor(@"id=(\d+)") };

            await SendAsync(handler, processors);
            var second = await SendAsync(handler, processors);

            Assert.Equal("77", second.GetAsIneField("id"));
        }
    }
}
