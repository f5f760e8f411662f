using System;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Negotiation ended because the peer refused the logon name and credential.
    /// </summary>
    public class LogonFailureExcepton : Exception
    {
        public LogonFailureExcepton() : base("Logon failed.")
        {
        }
    }
}
