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
}
