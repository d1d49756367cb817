namespace TelraVan.WebRecorder.Context;

/// <summary>
/// A label of a system message: the name of the recorded variable holding its text and the XPath,
/// below the message, of the text.
/// </summary>
public class LabelPath
{
    public string LabelName { get; set; }
    public string ExtractLabelPath { get; set; }
}
