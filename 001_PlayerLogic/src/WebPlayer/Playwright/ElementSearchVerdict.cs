namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>Overall outcome of one element-search attempt.</summary>
public enum ElementSearchVerdict
{
    /// <summary>An element passed OffsetParent; the action was performed.</summary>
    Acted,
    /// <summary>Nothing matched the locator (also covers element not attached or term not displayed).</summary>
    NotFound,
    /// <summary>Matched element(s) exist but none is visible — including the locator-click-mode re-centering retry after a page refresh.</summary>
    Hidden,
    /// <summary>A non-visible overlay (a backdrop etc.) covers an element that passed OffsetParent.</summary>
    Blocked,
    /// <summary>More than one element still passes OffsetParent, but a recorded background colour / input type disambiguates a part of them — the visible one matching the recorded state is acted upon.</summary>
    Ambiguous,
}

/// <summary>How the action is performed against the located element.</summary>
public enum PlaywrightSelectorKind
{
    /// <summary>Standard Playwright locator (tag/XPath type selector).</summary>
    Locator,
    /// <summary>Recorded coordinates converted to a fraction of element width / height and clicked relative to that point.</summary>
    Coordinates,
    /// <summary>Recorded fully-qualified JavaScript query run as an eval inside the frame chain.</summary>
    JavaScript
}
