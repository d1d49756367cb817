namespace TelraVan.WebRecorder.Context;

/// <summary>
/// Process-wide browser state of the web recorder: driver folders, extension folders and the
/// browser versions in use.
/// </summary>
public class WebContext
{
    public static WebContext CurrentContext { get; } = new WebContext();

    public string ChromeDriverDirectoryPath { get; set; }
    public string EdgeDriverDirectoryPath { get; set; }
    public string ChromeExtensionPath { get; set; }
    public string EdgeExtensionPath { get; set; }
    public string ChromeVersion { get; set; }
    public string EdgeVersion { get; set; }
    public bool IsChromeExtensionUnpacked { get; set; }
    public bool IsEdgeExtensionUnpacked { get; set; }
    public bool EnableDriverLogs { get; set; }
}
