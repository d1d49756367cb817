namespace PlayerLogic.Services
{
    /// <summary>
    /// Call StartSession before AddLog, since starting a session clears earlier entries.
    /// </summary>
    public interface IPlaySessionLogCollector
    {
        /// <summary>
        /// Starts a new play session, clearing any existing logs
        /// </summary>
        void StartSession();

        /// <summary>
        /// Adds a log entry to the current session
        /// </summary>
        void AddLog(PlaySessionLogEntry logEntry);

        /// <summary>
        /// Gets all logs from the current session
        /// </summary>
        List<PlaySessionLogEntry> GetSessionLogs();

        /// <summary>
        /// Indicates whether a play session is currently active
        /// </summary>
        bool IsSessionActive { get; }
    }
}
