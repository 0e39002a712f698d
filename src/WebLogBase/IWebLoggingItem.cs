using System;
using System.Collections.Generic;

namespace WebLogBase
{
    /// <summary>
    /// What the client sets and reads on a call's log item while the call runs.
    /// </summary>
    public interface IWebLoggingItem
    {
        string Url { get; set; }
        string SoapAction { get; set; }
        DateTime AccessTime { get; set; }
        long CallDuration { get; set; }
        long DeserializationDuration { get; set; }
        bool IsOk { get; set; }
        string Error { get; set; }
        Exception Exception { get; set; }

        /// <summary>
        /// Scratch storage that any logger can use for state of its own belonging to this call.
        /// </summary>
        Dictionary<string, object> LoggersBucket { get; }

        Dictionary<string, List<KeyValuePair<string, string>>> OptionalValues { get; set; }
    }
}
