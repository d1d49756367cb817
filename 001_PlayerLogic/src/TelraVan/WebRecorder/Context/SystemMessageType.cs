namespace TelraVan.WebRecorder.Context;

/// <summary>
/// One type of a system message and the XPath, below the message, that tells it is shown.
/// </summary>
public class SystemMessageType
{
    public string MessageType { get; set; }
    public string MatchXPath { get; set; }
}
