namespace TelraVan.WebRecorder.Model;

/// <summary>
/// One embedded document (frame or shadow root) on the way to a recorded element.
/// </summary>
public class DomData
{
    public DomData(string type, string value, string xPath)
    {
        Id = Guid.NewGuid();
        Type = type;
        Value = value;
        XPath = xPath;
    }

    public Guid Id { get; set; }
    public string Type { get; set; }
    public string Value { get; set; }
    public string XPath { get; set; }
}
