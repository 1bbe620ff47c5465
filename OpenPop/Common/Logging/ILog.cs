namespace OpenPop.Common.Logging
{
    /// <summary>
    /// Simple interface for Logging in OpenPOP
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Log an error message
        /// </summary>
        /// <param name="message">The error message to log</param>
        void LogError(string message);

        /// <summary>
        /// Log a debug message
        /// </summary>
        /// <param name="message">The debug message to log</param>
        void LogDebug(string message);
    }
}
