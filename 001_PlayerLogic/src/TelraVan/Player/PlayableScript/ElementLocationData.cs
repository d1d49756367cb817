namespace TelraVan.Player.PlayableScript;

/// <summary>
/// Where the element was on the recorded page: its box, the click point, the viewport size and the
/// browser zoom.
/// </summary>
public class ElementLocationData
{
    public int ElementX { get; set; }
    public int ElementY { get; set; }
    public int ElementWidth { get; set; }
    public int ElementHeight { get; set; }
    public int? ClickX { get; set; }
    public int? ClickY { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public float BrowserZoomLevel { get; set; }
}
