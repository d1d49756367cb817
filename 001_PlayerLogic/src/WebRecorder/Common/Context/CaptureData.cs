namespace WebRecorder.Common.Context;

/// <summary>
/// Where a capture instruction reads its value: text selectors, or attribute selectors written as
/// "path/@attribute".
/// </summary>
public class CaptureData
{
    public List<string> TextSelectorForCapture { get; set; }
    public List<string> AttributeSelectorsForCapture { get; set; }
}
