namespace TelraVan.WebRecorder.Model;

/// <summary>
/// The elements of a page found by their visible text.
/// </summary>
public class ElementsByTextResponse
{
    public List<ElementMatch> Matches { get; set; }
}
