using System;
using System.Collections.Generic;
using OpenQA.Selenium;

namespace PlayerLogic.WebPlayer.Tables;

/// <summary>
/// Engine-agnostic live handle to a browser element, exposing only the API the table flow
/// relies on. Hides the native Selenium <c>IWebElement</c>; the playback adapter is the sole
/// implementation and this dependency-free interface stays in common control.
/// </summary>
public interface ITableElementHandle
{
    /// <summary>
    /// GetAttribute, GetDomAttribute and GetDomProperty differ: the DOM calls read the markup
    /// attribute or the live property only.
    /// </summary>
    string GetAttribute(string name);

    string GetDomAttribute(string name);

    string GetDomProperty(string name);

    /// <summary>
    /// TagName and Text are read from the live element each time.
    /// </summary>
    string TagName { get; }

    string Text { get; }

    /// <summary>
    /// The XPath is evaluated relative to this element.
    /// </summary>
    IReadOnlyList<ITableElementHandle> FindElements(string xpath);

    ITableElementHandle FindElement(string xpath);

    /// <summary>
    /// Click, SendKeys and PressKey act on the live page and may change the DOM, so other handles
    /// can go stale.
    /// </summary>
    void Click();

    void SendKeys(string text);

    void PressKey(string key);

    /// <summary>
    /// Executes <c>arguments[0].innerText</c> on this element and returns the resulting string.
    /// </summary>
    string GetInnerTextByJs();

    /// <summary>
    /// Returns true when this handle and <paramref name="other"/> refer to the same underlying
    /// element (the native <c>WebElement.Equals</c> identity check).
    /// </summary>
    bool IsSameElementAs(ITableElementHandle other);
}
