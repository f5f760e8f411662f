namespace Selnenia.Device.Util {
    /// <summary>
    /// Logging levels; Logger writes a message whose level is at or below the configured one, so
    /// None, the lowest, logs nothing.
    /// </summary>
    public enum LogLevel {

        None = 0,
        CommunicationLog = 1
    }
}
