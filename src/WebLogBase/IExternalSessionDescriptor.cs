namespace WebLogBase
{
    /// <summary>
    /// A session whose calls are numbered; BeforeNextCall advances CallNumber before each call.
    /// </summary>
    public interface IExternalSessionDescriptor
    {
        string SessionId { get; }

        int CallNumber { get; }

        void BeforeNextCall();
    }
}
