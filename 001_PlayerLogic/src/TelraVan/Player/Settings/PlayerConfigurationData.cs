namespace TelraVan.Player.Settings;

/// <summary>
/// Player configuration the browser integrators read: the web driver versions the player expects
/// and whether extensions are installed through WebDriver BiDi by default. A null driver version
/// means no version is expected, so the installed driver is not checked.
/// </summary>
public static class PlayerConfigurationData
{
    public static string SeleniumChromeDriverFullVersion { get; set; }
    public static string SeleniumEdgeDriverFullVersion { get; set; }
    public static bool DefaultUseBiDiChrome { get; set; }
    public static bool DefaultUseBiDiEdge { get; set; }
}
