/*
 * Chooses the browser automation engine for playback from the player settings: Playwright when
 * UsePlaywright is true, Selenium otherwise.
 */
using NLog;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using PlayerLogic.Interfaces.WebPlayer;

namespace PlayerLogic.WebPlayer;

public sealed class PlaybackEngineResolver : IPlaybackEngineResolver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IPlayerSettingsProvider _playerSettingsProvider;

    public PlaybackEngineResolver(IPlayerSettingsProvider playerSettingsProvider)
    {
        _playerSettingsProvider = playerSettingsProvider;
    }

    /// <summary>
    /// Reads the settings on every call rather than caching the choice, and logs the chosen engine
    /// each time.
    /// </summary>
    public PlaybackEngineKind Resolve()
    {
        var usePlaywright = _playerSettingsProvider.GetSettings().UsePlaywright;
        var result = usePlaywright ? PlaybackEngineKind.Playwright : PlaybackEngineKind.Selenium;
        LoggerExtensions.Info(Logger, LogCyvovelContext.Player, $"[PlaybackEngine] {result}");
        return result;
    }
}
