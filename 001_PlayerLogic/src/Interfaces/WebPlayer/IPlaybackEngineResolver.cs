namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>Which playback engine kind is selected for the current playback run. Adapters must not contain engine-selection logic.</summary>
public enum PlaybackEngineKind
{
    /// <summary>
    /// Only the engine kinds listed here can be chosen; a resolver returning any other value has no
    /// adapter to map it to.
    /// </summary>
    Selenium,
    Playwright,
}

/// <summary>Resolves which playback engine to use.</summary>
public interface IPlaybackEngineResolver
{
    /// <summary>
    /// Callers act on the returned kind; adapters only consume it and never decide it themselves.
    /// </summary>
    PlaybackEngineKind Resolve();
}
