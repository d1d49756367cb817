namespace PlayerLogic.Services
{
    /// <summary>
    /// One log entry of a play session.
    /// </summary>
    public class PlaySessionLogEntry
    {
    }
}
