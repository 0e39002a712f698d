using System;

namespace WebLogBase
{
    /// <summary>
    /// The data of one call that a logger reads.
    /// </summary>
    public interface IWebLogData
    {
        string Application { get; }
        int ProcessId { get; }
        string SessionId { get; }
        int Sequence { get; }
        string FunctionName { get; }
        string CallContextId { get; }
        string MessageId { get; }
        long SerializationDuration { get; }
        long CallDuration { get; }
        long DeserializationDuration { get; }
        DateTime AccessTime { get; }
        bool IsOk { get; }
    }
}
