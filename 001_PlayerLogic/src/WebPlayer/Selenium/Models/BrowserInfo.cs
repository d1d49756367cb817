namespace PlayerLogic.WebPlayer.Selenium.Models;

/// <summary>
/// Details of the browser a playback runs in.
/// </summary>
public class BrowserInfo
{
    public string Type { get; set; }

    public string Version { get; set; }

    public bool ExtensionUnpacked { get; set; }

    public string ExtensionVersion { get; set; }
}
