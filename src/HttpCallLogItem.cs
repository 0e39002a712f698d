/*
 * Log record for a single HTTP call. The constructor copies the application name, the process id,
 * the session id and the session's current call number. Callers fill in every other field.
 */
using System;
using System.Collections.Generic;
using TG.Helpers;
using WebLogBase;

namespace LoggedHttp
{
    public class HttpCallLogItem : IWebLoggingItem, IWebLogData
    {
        public HttpCallLogItem(IExternalSessionDescriptor session, string callContextId, string functionName)
        {
            this.Application = DiagnosticHelper.AppName;
            this.ProcessId = DiagnosticHelper.ProcessId;
            this.SessionId = session.SessionId;
            this.CallContextId = callContextId;
            this.FunctionName = functionName;
            // Sequence is a snapshot: a later BeforeNextCall on the session does not change it, so
            // the caller must advance the session before creating the item.
            this.Sequence = session.CallNumber;
        }

        public string Application { get; }
        public int ProcessId { get; }
        public Guid? RequestId { get; set; }
        public string TraceIdentifier { get; set; }
        public string Url { get; set; }
        public string SoapAction { get; set; }

        public string FunctionName { get; set; }
        public string CallContextId { get; set; }
        public string SessionId { get; }
        public int Sequence { get; }
        public string MessageId { get; set; }

        public DateTime AccessTime { get; set; }

        /// <summary>
        /// The three duration fields start at 0 and stay 0 unless the caller sets them.
        /// </summary>
        public long SerializationDuration { get; set; } = 0;

        public long CallDuration { get; set; } = 0;

        public long DeserializationDuration { get; set; } = 0;
        public bool IsOk { get; set; }
        public string Error { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// Get-only and created with the item, so it is never null. Any logger can keep its own
        /// per-call state here under a key.
        /// </summary>
        public Dictionary<string, object> LoggersBucket { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Not initialized, so it is null until a caller assigns it.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<string, string>>> OptionalValues { get; set; }
    }
}
