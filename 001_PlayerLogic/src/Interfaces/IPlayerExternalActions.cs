namespace PlayerLogic.Interfaces
{
    /// <summary>
    /// Actions that callers outside a run take on the player.
    /// </summary>
    public interface IPlayerExternalActions
    {
    }
}
