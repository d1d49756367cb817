namespace PlayerLogic.WebPlayer.Playwright
{
    /// <summary>
    /// What a locator matched: how many elements, and whether the first one is visible and enabled.
    /// </summary>
    public sealed record ElementProbe(
        int MatchCount,
        bool IsVisible,
        bool IsEnabled)
    {
        public static readonly ElementProbe NotFound = new(0, false, false);
    }
}
