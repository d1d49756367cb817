namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>The equivalent Playwright locator for a recorded Selenium selector.</summary>
public sealed record PlaywrightSelectorTranslation(PlaywrightSelectorKind Kind, string Value);
