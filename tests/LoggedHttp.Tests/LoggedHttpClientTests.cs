/*
 * Drives LoggedHttpClient against AnsweringHandler, which answers in process, and observes it
 * through RecordingLogger's ordered callback list and the items that logger saw. Together the
 * tests pin down the callback order and how each item's session, sequence, function name and URL
 * are filled. They also cover how relative URIs resolve and how send, parse and logger failures
 * reach the caller and the loggers. Every test builds its own client, session and logger, so no
 * state passes from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WebLogBase;
using Xunit;

namespace LoggedHttp.Tests
{
    public class LoggedHttpClientTests
    {
        /// <summary>
        /// The trailing slash makes relative request URIs resolve under /api/, so "a.txt?v=2"
        /// becomes /api/a.txt?v=2 on this host.
        /// </summary>
        private static readonly Uri BaseUri = new Uri("http://127.0.0.1:5000/api/");

        /// <summary>
        /// Fails in the parse step, after a response has arrived, so the client's parse-error path
        /// can be reached.
        /// </summary>
        private class FailingProcessor : HttpResponseProcessorBase
        {
            public FailingProcessor() : base(ContentTypeEnum.Body)
            {
            }

            protected override Task<List<KeyValuePair<string, string>>> OnGetDataAsStringsAsync(HttpResponseMessage response, CancellationToken ct)
            {
                throw new FormatException("bad body");
            }
        }

        /// <summary>
        /// A body that is written only once the gate opens, so that sends overlap.
        /// </summary>
        private class GatedContent : StringContent
        {
            private readonly Task _gate;

            public GatedContent(string content, Task gate) : base(content)
            {
                this._gate = gate;
            }

            /// <summary>
            /// Every instance sharing one gate waits on it before writing its body; the
            /// cancellation token is not checked while waiting.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken ct)
            {
                await this._gate;
                await base.SerializeToStreamAsync(stream, context, ct);
            }
        }

        /// <summary>
        /// Sends a POST with content, the name Api and response logging on. It expects the four
        /// callbacks in order with the request and response texts, and sequence 1 as the session's
        /// first call. It also expects a function name made of the name plus the path and query in
        /// parentheses, and LogResponse true in the bucket.
        /// </summary>
        [Fact]
        public async Task LoggedSendTellsEachLoggerAboutTheCall()
        {
            var logger = new RecordingLogger();
            var client = new LoggedHttpClient(BaseUri, AnsweringHandler.Body("pong"), new CommonSession("s1"), true, name: "Api").WithLogger(logger);

            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5000/api/ping?x=1") { Content = new StringContent("ping") };
            var response = await client.SendAsync(request, CancellationToken.None);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(new[] { "Init", "Before:ping", "Response:pong", "Processed" }, logger.Calls);
            var item = logger.Items.Single();
            var data = (IWebLogData)item;
            Assert.Equal("s1", data.SessionId);
            Assert.Equal(1, data.Sequence);
            Assert.Equal("Api (/api/ping?x=1)", data.FunctionName);
            Assert.Equal("http://127.0.0.1:5000/api/ping?x=1", item.Url);
            // AccessTime is expected in UTC, within the last minute.
            Assert.InRange(item.AccessTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.True(item.IsOk);
            Assert.Equal(true, item.LoggersBucket["LogResponse"]);
        }

        /// <summary>
        /// A single regex group gives its value with an empty key, here ("", "42"). A GET without
        /// content logs "Before" alone, because RecordingLogger adds ":text" only for non-null
        /// text. With null processors the call returns the whole body under the key "".
        /// </summary>
        [Fact]
        public async Task SendProcessAndGetResultParsesAndLogsOnce()
        {
            var logger = new RecordingLogger();
            var client = new LoggedHttpClient(BaseUri, AnsweringHandler.Body("id=42"), new CommonSession(), false).WithLogger(logger);
            var processors = new Dictionary<string, HttpResponseProcessorBase> { ["id"] = new HttpResponseBodyMultiRegExProcessor(@"id=(\d+)") };

            var result = await client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), processors, CancellationToken.None);

            Assert.True(result.Ok);
            Assert.Equal(HttpStatusCode.OK, result.HttpResponse.StatusCode);
            Assert.Equal(new[] { new KeyValuePair<string, string>("", "42") }, result["id"]);
            Assert.Equal(new[] { "Init", "Before", "Response:id=42", "Processed" }, logger.Calls);
            // The parsed result is expected to be the very dictionary stored as the item's
            // OptionalValues.
            Assert.Same(result, logger.Items.Single().OptionalValues);

            var raw = await client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), null, CancellationToken.None);
            Assert.Equal("id=42", raw[""].Single().Value);
        }

        /// <summary>
        /// Starts a parsing send and a plain send before either body can be written, then checks
        /// that each call kept its own item. It expects two Processed callbacks, items in start
        /// order with their own function names, and OptionalValues only on the parsing call.
        /// </summary>
        [Fact]
        public async Task OverlappingSendsKeepTheirOwnItems()
        {
            var logger = new RecordingLogger();
            var gate = new TaskCompletionSource();
            var handler = new AnsweringHandler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new GatedContent("id=7", gate.Task) });
            var client = new LoggedHttpClient(BaseUri, handler, new CommonSession(), false).WithLogger(logger);
            var processors = new Dictionary<string, HttpResponseProcessorBase> { ["id"] = new HttpResponseBodyMultiRegExProcessor(@"id=(\d+)") };

            var first = client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, "1"), processors, CancellationToken.None);
            var second = client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "2"), CancellationToken.None);
            // Only from here on can the bodies be written, so until now both calls are in flight
            // together.
            gate.SetResult();
            await Task.WhenAll(first, second);

            Assert.Equal(2, logger.Calls.Count(x => x == "Processed"));
            Assert.Equal(new[] { " (/api/1)", " (/api/2)" }, logger.Items.Select(x => ((IWebLogData)x).FunctionName));
            Assert.Same(await first, logger.Items[0].OptionalValues);
            Assert.Null(logger.Items[1].OptionalValues);
        }

        /// <summary>
        /// A session made without an id gets "CommonSession-" plus 20 digits. Two sends leave
        /// CallNumber at 2 and give sequences 1 and 2, so each call takes the next number.
        /// </summary>
        [Fact]
        public async Task DefaultSessionNumbersItsCalls()
        {
            var logger = new RecordingLogger();
            var session = new CommonSession();
            var client = new LoggedHttpClient(BaseUri, AnsweringHandler.Body("pong"), session, false).WithLogger(logger);

            await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), CancellationToken.None);
            await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), CancellationToken.None);

            Assert.Matches(@"^CommonSession-\d{20}$", session.SessionId);
            Assert.Equal(2, session.CallNumber);
            Assert.Equal(new[] { 1, 2 }, logger.Items.Select(x => ((IWebLogData)x).Sequence));
            Assert.All(logger.Items, x => Assert.Equal(session.SessionId, ((IWebLogData)x).SessionId));
        }

        /// <summary>
        /// No send is made, so the null handler is never used. The call on a null client throws
        /// ArgumentNullException rather than NullReferenceException, which shows WithLogger is an
        /// extension method that checks its receiver.
        /// </summary>
        [Fact]
        public void WithLoggerReturnsTheClientAndRefusesNull()
        {
            var client = new LoggedHttpClient(BaseUri, null, new CommonSession(), false);
            var logger = new RecordingLogger();

            Assert.Same(client, client.WithLogger(logger));
            Assert.Same(logger, client.Loggers.Single());
            Assert.Throws<ArgumentNullException>(() => client.WithLogger(null));
            Assert.Throws<ArgumentNullException>(() => ((LoggedHttpClient)null).WithLogger(logger));
            Assert.Throws<ArgumentNullException>(() => client.AddLogger(null));
        }

        /// <summary>
        /// The first send throws, yet its item keeps sequence 1 and gets Error "Http request
        /// error". The next two items get 2 and 3 with no error, and Init runs once across all
        /// three.
        /// </summary>
        [Fact]
        public async Task EachPlainSendGetsItsOwnItemAndLoggersInitOnce()
        {
            var logger = new RecordingLogger();
            var fail = true;
            // The lambda reads fail on each request, so setting it to false below changes the
            // later answers.
            var handler = new AnsweringHandler(request => fail ? throw new HttpRequestException("down") : new HttpResponseMessage(HttpStatusCode.OK));
            var client = new LoggedHttpClient(BaseUri, handler, new CommonSession(), false).WithLogger(logger);

            await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "first"), CancellationToken.None));
            fail = false;
            await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "second"), CancellationToken.None);
            await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "third"), CancellationToken.None);

            Assert.Single(logger.Calls, "Init");
            Assert.Equal(new[] { 1, 2, 3 }, logger.Items.Select(x => ((IWebLogData)x).Sequence));
            Assert.Equal(new[] { " (/api/first)", " (/api/second)", " (/api/third)" }, logger.Items.Select(x => ((IWebLogData)x).FunctionName));
            Assert.Equal(new[] { "Http request error", null, null }, logger.Items.Select(x => x.Error));
        }

        /// <summary>
        /// The handler and the logger must both see the absolute URI resolved against BaseUri, and
        /// the function name uses its path and query.
        /// </summary>
        [Fact]
        public async Task RelativeUriIsResolvedForLoggersAndSend()
        {
            var logger = new RecordingLogger();
            Uri sent = null;
            var handler = new AnsweringHandler(request => { sent = request.RequestUri; return new HttpResponseMessage(HttpStatusCode.OK); });
            var client = new LoggedHttpClient(BaseUri, handler, new CommonSession(), false, name: "Api").WithLogger(logger);

            await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt?v=2"), CancellationToken.None);

            Assert.Equal("http://127.0.0.1:5000/api/a.txt?v=2", sent.ToString());
            Assert.Equal(sent.ToString(), logger.Items.Single().Url);
            Assert.Equal("Api (/api/a.txt?v=2)", ((IWebLogData)logger.Items.Single()).FunctionName);
        }

        /// <summary>
        /// A logger that throws in BeforeRequestAsync is switched off, while the send still returns
        /// OK and the other logger carries on.
        /// </summary>
        [Fact]
        public async Task ThrowingLoggerIsDisabledAndSendGoesOn()
        {
            var broken = new RecordingLogger { ThrowOn = "Before" };
            var working = new RecordingLogger();
            var client = new LoggedHttpClient(BaseUri, AnsweringHandler.Body("pong"), new CommonSession(), false).WithLogger(broken).WithLogger(working);

            var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), CancellationToken.None);
            await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), CancellationToken.None);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.False(broken.Enabled);
            Assert.Equal(new[] { "Init", "Before" }, broken.Calls);
            // The count 7 is Init plus Before, Response and Processed for each of the two sends.
            // The broken logger stops at Init and Before because the throw disables it for good.
            Assert.Equal(7, working.Calls.Count);
        }

        [Fact]
        public async Task FailedSendReachesErrorAsyncAndTheCaller()
        {
            var logger = new RecordingLogger();
            var failure = new HttpRequestException("refused");
            var client = new LoggedHttpClient(BaseUri, new AnsweringHandler(request => throw failure), new CommonSession(), false).WithLogger(logger);

            var thrown = await Assert.ThrowsAsync<HttpRequestException>(() => client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), null, CancellationToken.None));

            // The same exception instance reaches the caller rather than a wrapper, and the logger
            // sees Error with no Response callback.
            Assert.Same(failure, thrown);
            Assert.Equal(new[] { "Init", "Before", "Error:Http request error" }, logger.Calls);
            Assert.Same(failure, logger.Items.Single().Exception);
            Assert.False(logger.Items.Single().IsOk);
        }

        /// <summary>
        /// Here the response did arrive, so Response:pong comes before Error with the parse-error
        /// text, and the processor's FormatException reaches the caller unchanged.
        /// </summary>
        [Fact]
        public async Task ParseFailureReachesErrorAsyncAndTheCaller()
        {
            var logger = new RecordingLogger();
            var client = new LoggedHttpClient(BaseUri, AnsweringHandler.Body("pong"), new CommonSession(), false).WithLogger(logger);
            var processors = new Dictionary<string, HttpResponseProcessorBase> { ["bad"] = new FailingProcessor() };

            await Assert.ThrowsAsync<FormatException>(() => client.SendProcessAndGetResultAsync(new HttpRequestMessage(HttpMethod.Get, "a.txt"), processors, CancellationToken.None));

            Assert.Equal(new[] { "Init", "Before", "Response:pong", "Error:Response parse error" }, logger.Calls);
            Assert.IsType<FormatException>(logger.Items.Single().Exception);
        }
    }
}
