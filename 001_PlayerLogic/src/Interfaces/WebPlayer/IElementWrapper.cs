using System.Drawing;

namespace PlayerLogic.Interfaces.WebPlayer;

/// <summary>
/// Abstract wrapper around a web element to decouple from specific driver implementations
/// (Selenium IWebElement, Playwright ILocator, etc.)
/// </summary>
public interface IElementWrapper
{
    /// <summary>
    /// Gets the location (X, Y) of the element on the page
    /// </summary>
    Point GetLocation();

    /// <summary>
    /// The underlying web element (Selenium IWebElement, Playwright ILocator, etc.)
    /// </summary>
    object Element { get; set; }

    /// <summary>
    /// Gets the visible text content of the element
    /// </summary>
    string Text { get; }

    /// <summary>
    /// Gets the HTML tag name of the element
    /// </summary>
    string TagName { get; }

    /// <summary>
    /// Gets the value of an attribute
    /// </summary>
    string GetAttribute(string name);

    /// <summary>
    /// Gets the value of a DOM attribute (uses getAttribute if not available)
    /// </summary>
    string GetDomAttribute(string name);

    /// <summary>
    /// Gets whether the element is selected (checked for checkboxes/radio buttons)
    /// </summary>
    bool IsSelected { get; }

    /// <summary>
    /// Gets the size of the element in pixels
    /// </summary>
    Size GetSize();

    /// <summary>
    /// Gets whether the element is displayed/visible
    /// </summary>
    bool IsDisplayed { get; }

    /// <summary>
    /// Searches for child elements using an XPath expression.
    /// </summary>
    /// <param name="xpath">The XPath expression (e.g., ".//span[@class='ng-star-inserted']")</param>
    /// <returns>Read-only list of matching element wrappers</returns>
    IReadOnlyList<IElementWrapper> FindElements(string xpath);
}
