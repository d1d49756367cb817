using System.Collections.Generic;
using OpenQA.Selenium;
using PlayerLogic.WebPlayer.Selenium;

namespace PlayerLogic.WebPlayer.Tables;

/// <summary>
/// Engine-agnostic live-DOM operations used by the table-finding flow. The concrete driver
/// integrator implements this by delegating to its own driver (e.g. the js.Driver).
/// </summary>
public interface ITableEngine
{
    /// <summary>
    /// Can return several handles, because pages do not always keep ids unique.
    /// </summary>
    IReadOnlyList<ITableElementHandle> FindElementsById(string id);

    /// <summary>
    /// The XPath is evaluated against the whole document of the current frame.
    /// </summary>
    IReadOnlyList<ITableElementHandle> FindElements(string xpath);

    /// <summary>Scrolls by <paramref name="scrollY"/> over the element with no horizontal scroll.</summary>
    void ScrollByMouse(ITableElementHandle element, int scrollY, int scrollX = 0);

    /// <summary>Scrolls the element by its own measured client height.</summary>
    void ScrollByMouse(ITableElementHandle element);

    /// <summary>
    /// Fire-and-forget script execution; no result is returned.
    /// </summary>
    void ExecuteJS(string script);

    /// <summary>
    /// The element is passed to the script as an argument instead of being found again inside it.
    /// </summary>
    void ExecuteJS(string script, ITableElementHandle element);

    /// <summary>
    /// Width-change probe along X; returns the recorded <see cref="ChromiumSeleniumIntegrator.ScrollDirection"/>,
    /// defaulting to LEFT when none is recorded.
    /// </summary>
    ChromiumSeleniumIntegrator.ScrollDirection GetHorizontalScrollDirection(ITableElementHandle cell);

    /// <summary>
    /// Tells whether a cell is within the visible window before it is read or scrolled to.
    /// </summary>
    bool IsCellInWindow(ITableElementHandle cell);

    /// <summary>
    /// Sends Tab to whichever element has focus, moving focus without a handle to the target.
    /// </summary>
    void SendTabToActiveElement();
}
