namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Turns what happened while acting on a locator into an <see cref="ElementSearchVerdict"/>.
/// </summary>
internal static class ElementSearchLadder
{
    /// <param name="matchCount">How many elements the locator matched.</param>
    /// <param name="actionable">The element acted on is visible.</param>
    /// <param name="refused">The action timed out because another element took the pointer events.</param>
    /// <param name="ranActionAtHitTest">The action reached the element's hit-test point.</param>
    internal static ElementSearchVerdict Decide(int matchCount, bool actionable, bool refused, bool ranActionAtHitTest)
    {
        if (matchCount <= 0)
        {
            return ElementSearchVerdict.NotFound;
        }

        if (!actionable)
        {
            return ElementSearchVerdict.Hidden;
        }

        if (refused || !ranActionAtHitTest)
        {
            return ElementSearchVerdict.Blocked;
        }

        // The action was run on the first of several visible matches.
        return matchCount > 1 ? ElementSearchVerdict.Ambiguous : ElementSearchVerdict.Acted;
    }
}
