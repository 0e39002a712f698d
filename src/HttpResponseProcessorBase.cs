using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WebLogBase;

namespace LoggedHttp
{
    /// <summary>
    /// Base class def of all processors for response, 
    /// there is a string cache to cache the string so it's done only once.
    /// Implements a default base class that returns the The entire json/xml as string
    /// </summary>
    public abstract class HttpResponseProcessorBase
    {
        public enum ContentTypeEnum
        {
            Headers, 
            Body
        }

        /// <summary>
        /// Results are cached for the response they were read from; another response is read
        /// anew. This is not thread-safe.
        /// </summary>
        private List<KeyValuePair<string, string>> _cachedStrings = null;
        private HttpResponseMessage _cachedResponse = null;

        protected HttpResponseProcessorBase(ContentTypeEnum contentType)
        {
            ContentType = contentType;
        }


        public ContentTypeEnum ContentType
        {
            get; private set;
        }

        /// <summary>
        /// Gets data as string
        /// </summary>
        /// <param name="response">HttpResponseMessage</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>List of pairs name, value</returns>
        public async Task<List<KeyValuePair<string, string>>> GetDataAsStringAsync(HttpResponseMessage response, CancellationToken ct)
        {
            // Calls that overlap before the first call finishes may each compute and assign the
            // result.
            if (_cachedStrings == null || _cachedResponse != response)
            {
                _cachedStrings = await OnGetDataAsStringsAsync(response, ct).ConfigureAwait(false);
                _cachedResponse = response;
            }

            return _cachedStrings;
        }

        /// <summary>
        /// The default returns the whole body under an empty name.
        /// </summary>
        protected virtual async Task<List<KeyValuePair<string, string>>> OnGetDataAsStringsAsync(HttpResponseMessage response, CancellationToken ct)
        {
            var ret = new List<KeyValuePair<string, string>>(1);

            var data = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ret.Add(new KeyValuePair<string, string>(String.Empty, data));

            return ret;
        }
    }


}
