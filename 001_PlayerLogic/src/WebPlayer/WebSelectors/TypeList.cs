namespace PlayerLogic.WebPlayer.WebSelectors;

/// <summary>
/// Selection-list kind used when building selectors.
/// </summary>
public enum TypeList
{
    /// <summary>
    /// the default value when constructed
    /// </summary>
    CHANGE_BY_RULE,
    /// <summary>
    /// LIST and RADIO fix the kind of list; CHANGE_BY_RULE lets a rule decide it.
    /// </summary>
    LIST,
    RADIO
}
