/*
 * Lets the client run without a network or database. AnsweringHandler turns each request into the
 * caller's response at once. RecordingLogger keeps an ordered trace of callbacks plus each
 * distinct item, which the tests compare against.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WebLogBase;

namespace LoggedHttp.Tests
{
    /// <summary>
    /// Answers requests in this process, as a server on this machine would.
    /// </summary>
    internal class AnsweringHandler : HttpClientHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

        public AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            this._answer = answer;
        }

        public static AnsweringHandler Body(string body)
        {
            // Each request gets a new StringContent, so every response can be read on its own.
            return new AnsweringHandler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }

        /// <summary>
        /// The delegate runs synchronously, so an exception it throws leaves this method directly
        /// rather than as a faulted task; awaiting callers see it either way.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(this._answer(request));
        }
    }

    /// <summary>
    /// A caller's logger that records each callback, and throws in the one named by ThrowOn.
    /// </summary>
    internal class RecordingLogger : IWebLogger
    {
        public bool Enabled { get; set; } = true;
        public string ThrowOn { get; set; }
        public List<string> Calls { get; } = new List<string>();
        public List<IWebLoggingItem> Items { get; } = new List<IWebLoggingItem>();

        public Task InitAsync() => Record("Init", null, null);
        public Task BeforeRequestAsync(IWebLoggingItem item, HttpRequestMessage request, string requestContent) => Record("Before", item, requestContent);
        public Task ResponseReceivedAsync(IWebLoggingItem item, HttpResponseMessage response, string responseContent) => Record("Response", item, responseContent);
        public Task ErrorAsync(IWebLoggingItem item) => Record("Error", item, item.Error);
        public Task ProcessedAsync(IWebLoggingItem item) => Record("Processed", item, null);

        private Task Record(string call, IWebLoggingItem item, string text)
        {
            // ":text" is added only for non-null text, so Init and Processed record bare names.
            this.Calls.Add(text == null ? call : $"{call}:{text}");
            // An item is kept the first time it is seen, so Items holds one entry per call, in the
            // order the calls first reached this logger.
            if (item != null && !this.Items.Contains(item))
                this.Items.Add(item);
            // Recording comes before the throw, so the failing callback still appears in Calls.
            if (call == this.ThrowOn)
                throw new InvalidOperationException(call);
            return Task.CompletedTask;
        }
    }
}
