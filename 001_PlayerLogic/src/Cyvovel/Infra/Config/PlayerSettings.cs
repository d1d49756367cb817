namespace Cyvovel.Infra.Config;

public class PlayerSettings
{
    public bool UsePlaywright { get; set; }

    /// <summary>
    /// Name of the browser to play web scripts in; empty selects the default browser.
    /// </summary>
    public string WebPlayerBrowser { get; set; }

    public bool UseChromeForTesting { get; set; }

    /// <summary>
    /// The browser program the Playwright engine launches (e.g. /usr/bin/chromium); empty launches
    /// the build the browser type names.
    /// </summary>
    public string BrowserExecutablePath { get; set; }

    /// <summary>
    /// Runs the browser without a window; so does the environment variable HEADLESS set to true or 1.
    /// </summary>
    public bool Headless { get; set; }

    public bool UseOldViewportLogic { get; set; }

    public string SeleniumChromeDriverVersion { get; set; }

    public string SeleniumEdgeDriverVersion { get; set; }

    /// <summary>
    /// Chrome on the Selenium engine gets the browser extension installed through WebDriver BiDi.
    /// </summary>
    public bool UseBiDiChrome { get; set; }

    /// <summary>
    /// Address of the AI service, e.g. http://127.0.0.1:5059; requests go to its /ask and /prompt routes.
    /// </summary>
    public string AiServiceUrl { get; set; }

    /// <summary>
    /// A web instruction whose element is not found is healed with AI when the instruction allows it
    /// and the user has full AI access.
    /// </summary>
    public bool UseAiFallback { get; set; }

    /// <summary>
    /// Names of the enabled features (members of TelraVan.Player.FeatureFlags.Feature), e.g. ["AutomationMode"].
    /// </summary>
    public List<string> Features { get; set; } = new();

    /// <summary>
    /// Port on 127.0.0.1 where the player listens for the browser extension's web socket.
    /// </summary>
    public int ExtensionWebSocketPort { get; set; } = 8765;
}
