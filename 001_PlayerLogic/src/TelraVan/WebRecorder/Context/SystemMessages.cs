namespace TelraVan.WebRecorder.Context;

/// <summary>
/// A message the application shows after an action (for example "Document 12345 saved"): where
/// it appears, which message types it has and where its labels are read.
/// </summary>
public class SystemMessages
{
    public string XpathMatchExpression { get; set; }
    public List<SystemMessageType> MessageTypeList { get; set; }
    public List<LabelPath> Labels { get; set; }
}
