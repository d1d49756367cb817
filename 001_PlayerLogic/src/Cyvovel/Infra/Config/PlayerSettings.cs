namespace Cyvovel.Infra.Config;

public class PlayerSettings
{
    public bool UsePlaywright { get; set; }

    /// <summary>
    /// Name of the browser to play web scripts in; empty selects the default browser.
    /// </summary>
    public string WebPlayerBrowser { get; set; }

    public bool UseChromeForTesting { get; set; }

    public bool UseOldViewportLogic { get; set; }

    public string SeleniumChromeDriverVersion { get; set; }

    public string SeleniumEdgeDriverVersion { get; set; }

    /// <summary>
    /// Address of the AI service, e.g. http://127.0.0.1:5059; requests go to its /ask and /prompt routes.
    /// </summary>
    public string AiServiceUrl { get; set; }

    /// <summary>
    /// Names of the enabled features (members of TelraVan.Player.FeatureFlags.Feature), e.g. ["AutomationMode"].
    /// </summary>
    public List<string> Features { get; set; } = new();

    /// <summary>
    /// Port on 127.0.0.1 where the player listens for the browser extension's web socket.
    /// </summary>
    public int ExtensionWebSocketPort { get; set; } = 8765;
}
