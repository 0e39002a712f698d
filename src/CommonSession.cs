/*
 * Session descriptor with a fixed session id and a call counter that starts at zero and rises by
 * one on each BeforeNextCall.
 */
using System;
using WebLogBase;

namespace LoggedHttp
{
    public class CommonSession : IExternalSessionDescriptor
    {
        public CommonSession(string sessionId)
        {
            this.SessionId = sessionId;
            this.CallNumber = 0;
        }

        public CommonSession()
        {
            // The default id comes from the UTC time down to the microsecond, so two sessions
            // created in the same microsecond get the same id.
            this.SessionId = $"CommonSession-{DateTime.UtcNow:yyyyMMddHHmmssffffff}";
            this.CallNumber = 0;
        }

        public string SessionId { get; }

        public int CallNumber { get; private set; }

        public void BeforeNextCall()
        {
            CallNumber++;
        }
    }
}
