namespace Cyvovel.Infra.Model;

/// <summary>
/// One open tab of the browser being played in.
/// </summary>
public class BrowserTabInfo
{
    public string Id { get; set; }

    public int Index { get; set; }

    public bool IsActive { get; set; }
}
