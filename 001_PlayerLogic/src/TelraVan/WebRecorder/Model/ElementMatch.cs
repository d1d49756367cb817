namespace TelraVan.WebRecorder.Model;

/// <summary>
/// An element found by its visible text, with the frames it sits in.
/// </summary>
public class ElementMatch
{
    public string TagName { get; set; }
    public string VisibleText { get; set; }
    public string OuterHtml { get; set; }
    public List<DomData> IframeHierarchy { get; set; }
}
