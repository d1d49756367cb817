using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Playwright;
using PlayerLogic.Interfaces.WebPlayer;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
///     The Playwright counterpart of <c>OpenQA.Selenium.IWebElement</c>: one located element, holding the
///     <see cref="ILocator" /> its locator engine resolved.
/// </summary>
/// <remarks>
///     The reads mirror what the Selenium element exposes, because that is what the rules resolver consumes: attribute
///     and text values, tag name, selected state, size, location and scoped child lookup. <see cref="IsDisplayed" />
///     reports an element the browser fails to answer about as not displayed.
/// </remarks>
/// <param name="locator">The engine-resolved element.</param>
/// <param name="describedBy">The selector expression that produced the element, reported back in rule messages.</param>
public sealed class PlaywrightElementWrapper(ILocator locator, string describedBy = null) : IElementWrapper
{
    /// <summary>
    /// Settable and typed object so the shared wrapper interface can carry it; Locator casts it
    /// back and throws if anything other than an ILocator is stored.
    /// </summary>
    public object Element { get; set; } = locator;

    /// <summary>The engine-resolved element this wrapper carries.</summary>
    public ILocator Locator => (ILocator)Element;

    /// <summary>The selector expression that produced the element, for diagnostics.</summary>
    public string DescribedBy { get; } = describedBy;

    /// <summary>The element's visible text, which is what the Selenium <c>Text</c> reads return.</summary>
    public string Text => PlaywrightElementReads.Text(Locator);

    /// <summary>The element's tag name in lower case, matching the Selenium <c>TagName</c> reads the recorded rule expects.</summary>
    public string TagName => PlaywrightElementReads.TagName(Locator);

    /// <summary>An attribute's current value, or null when the element does not carry it.</summary>
    /// <remarks>
    ///     A missing markup attribute reads the primitive DOM property of the same name, as Selenium does.
    /// </remarks>
    public string GetAttribute(string name) => PlaywrightElementReads.GetAttribute(Locator, name);

    /// <summary>The markup attribute as parsed, without the DOM property fallback.</summary>
    public string GetDomAttribute(string name) => Locator.GetAttributeAsync(name).GetAwaiter().GetResult();

    /// <summary>Whether the element is checked or, for a list option, selected.</summary>
    public bool IsSelected => Locator.EvaluateAsync<bool>("e => !!(e.checked || e.selected)").GetAwaiter().GetResult();

    /// <summary>Whether the element is considered visible by the engine's visibility check.</summary>
    public bool IsDisplayed
    {
        // Only browser failures that BrowserProbe recognises are swallowed; any other exception
        // still propagates to the caller.
        get
        {
            try
            {
                // Playwright's visibility check does not wait for the element, so this reports the
                // state at the moment of the call.
                return Locator.IsVisibleAsync().GetAwaiter().GetResult();
            }
            catch (System.Exception exception) when (BrowserProbe.IsFailureToAnswer(exception))
            {
                // An element the browser cannot answer about is read as off the page.
                return false;
            }
        }
    }

    /// <summary>The element's layout size, truncated to whole pixels like the Selenium size.</summary>
    public Size GetSize()
    {
        // One bounding-box round trip; a null box means the element is not rendered.
        var box = BoundingBox();

        // The cast truncates toward zero, so a 10.9 by 4.2 box reports as 10 by 4.
        return box is null ? Size.Empty : new Size((int)box.Width, (int)box.Height);
    }

    /// <summary>
    ///     The elements an XPath matches nested below this one, enumerated by position.
    /// </summary>
    public IReadOnlyList<IElementWrapper> FindElements(string xpath) =>
        PlaywrightElementReads.Descendants(Locator, xpath)
            .Select(l => (IElementWrapper)new PlaywrightElementWrapper(l, xpath))
            .ToList();

    /// <summary>The element's top-left corner, truncated to whole pixels like the Selenium location.</summary>
    public Point GetLocation()
    {
        // Coordinates are the engine's bounding box, relative to the main frame's viewport.
        var box = BoundingBox();

        // Truncation matches GetSize: a box at 12.7, 3.99 reports as 12, 3.
        return box is null ? Point.Empty : new Point((int)box.X, (int)box.Y);
    }

    // The engine box the reads above take their numbers from; absent when the element is not rendered, which
    // the reads report as an empty point or size.
    private LocatorBoundingBoxResult BoundingBox() =>
        Locator.BoundingBoxAsync().GetAwaiter().GetResult();

    /// <summary>The selector expression behind the element, or the locator's own rendering when none was recorded.</summary>
    public override string ToString() => DescribedBy ?? Locator.ToString() ?? nameof(PlaywrightElementWrapper);
}
