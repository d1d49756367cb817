namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

/// <summary>Selector expression type in the JSON command format.</summary>
public enum SelectorType
{
    /// <summary>
    /// Explicit values keep the numbers written to the JSON command format stable; do not renumber.
    /// </summary>
    XPath = 1,
    Css = 2
}

/// <summary>Source vs destination target, for the JSON command format and display text.</summary>
public enum TargetType
{
    /// <summary>
    /// Explicit values are serialized; keep the numbers fixed.
    /// </summary>
    Source = 1,
    Destination = 2
}
