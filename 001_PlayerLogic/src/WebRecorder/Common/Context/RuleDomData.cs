namespace WebRecorder.Common.Context;

/// <summary>
/// An entry of a rule's DomList: a frame or shadow host the element lives in.
/// </summary>
public class RuleDomData
{
    public string Value { get; set; }
    public string Xpath { get; set; }
    public bool IsStatic { get; set; }
    public bool IsTargetComponent { get; set; }
}
