using System.Collections.Generic;

namespace PlayerLogic.WebPlayer.Tables;

/// <summary>
/// Engine-agnostic view of a single web element. The record and playback flows see web
/// elements only through this interface,
/// keeping them free of any concrete driver type.
/// </summary>
public interface ICyvovelTableElement
{
    /// <summary>
    /// Id and InnerText are read-only snapshots of the element.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Engine-agnostic text of the element, compared during the text search.
    /// </summary>
    string InnerText { get; }

    /// <summary>
    /// The element's line position, computed from the engine's native DOM (e.g. Selenium
    /// <c>getBoundingClientRect</c>) rather than the lagging web-dom-observer.
    /// </summary>
    int LinePosition { get; }

    /// <summary>
    /// The count of preceding siblings gives the element's index among its siblings, used when it
    /// is addressed by position.
    /// </summary>
    int GetPrecedingSiblingsCount();

    /// <summary>
    /// Native element texts below this element, used by <c>GetChildElements</c> to build the
    /// child-element JSON blocks. Routing it here (from the generator) keeps native element
    /// access inside the playback adapter rather than in parsing code above it.
    /// </summary>
    List<string> FindElementsText(string xpath);

    /// <summary>
    /// Sorted variant used by child-element generation where the JSON block must follow document order.
    /// Falls back to <see cref="FindElementsText(string)"/> when
    /// <paramref name="sortAttrXpath"/> is empty.
    /// </summary>
    List<string> FindSortedElementsText(string xpath, string sortAttrXpath);

    /// <summary>
    /// Returns engine-agnostic wrappers, so callers never receive a native driver element.
    /// </summary>
    List<ICyvovelTableElement> FindElements(string xpath);

    ICyvovelTableElement FindElement(string xpath);

    /// <summary>
    /// Returns defaultValueToReturn when the attribute cannot be read, so callers need no null
    /// check.
    /// </summary>
    string GetAttribute(string attributeName, string defaultValueToReturn);

    /// <summary>
    /// Lets callers tell a missing attribute apart from one whose value equals the default passed
    /// to GetAttribute.
    /// </summary>
    bool HasAttribute(string attributeName);

    /// <summary>
    /// The XPath returned here is what later searches use to find the element again.
    /// </summary>
    string GetXpath();

    /// <summary>
    /// Returns this element cast to the engine's HTML element view, or <c>null</c> when the
    /// element is not an HTML element (e.g. a text node). The player uses it to read
    /// element properties it does not model as <see cref="ICyvovelTableElement"/> properties.
    /// </summary>
    ICyvovelTableElement AsHTMLElement();

    /// <summary>
    /// Runs <c>arguments[0].innerText</c> against the element and returns the resulting
    /// string. Used to verify a location that was picked from the cached DOM matches
    /// what the live page reports.
    /// </summary>
    string GetTextUsingJavascript();

    /// <summary>
    /// Returns the tag name of the element.
    /// </summary>
    string GetTagName();

    /// <summary>
    /// Physically removes from the element tree any descendant that is hidden — by
    /// <c>scrollHeight</c> 0 or by being marked <c>Hidden</c> — so hidden elements are never
    /// considered while the table is created. Run once before the element tree is built, so
    /// <see cref="GetChildElements"/>, the location search and the text search all see only
    /// visible elements.
    /// </summary>
    void RemoveHiddenChildren(ICollection<string> conditions);
}
