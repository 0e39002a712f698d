using System.Net.Http;
using System.Threading.Tasks;

namespace WebLogBase
{
    /// <summary>
    /// Told about every call of a LoggedHttpClient; one that throws is disabled by the client.
    /// </summary>
    public interface IWebLogger
    {
        bool Enabled { get; set; }

        /// <summary>
        /// Runs once, before the first call this logger is told about.
        /// </summary>
        Task InitAsync();

        Task BeforeRequestAsync(IWebLoggingItem item, HttpRequestMessage request, string requestContent);

        Task ResponseReceivedAsync(IWebLoggingItem item, HttpResponseMessage response, string responseContent);

        /// <summary>
        /// Ends a call whose send or parsing failed; item.Error and item.Exception tell why.
        /// </summary>
        Task ErrorAsync(IWebLoggingItem item);

        /// <summary>
        /// Ends a call that got a response.
        /// </summary>
        Task ProcessedAsync(IWebLoggingItem item);
    }
}
