using OpenQA.Selenium;
using OpenQA.Selenium.Interactions;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.Tables;
using System;
using System.Collections.Generic;

namespace PlayerLogic.WebPlayer.Selenium.Tables
{
    /// <summary>
    /// The table helper's <see cref="ITableEngine"/> over a Selenium integrator: lookups and
    /// scripts run through the integrator, in its current frame.
    /// </summary>
    internal sealed class SeleniumTableEngine : ITableEngine
    {
        private readonly IWebAutomationIntegrator _integrator;

        internal SeleniumTableEngine(IWebAutomationIntegrator integrator)
        {
            _integrator = integrator;
        }

        public IReadOnlyList<ITableElementHandle> FindElementsById(string id) =>
            SeleniumTableElementHandle.Wrap(_integrator.FindElements(By.Id(id)));

        public IReadOnlyList<ITableElementHandle> FindElements(string xpath) =>
            SeleniumTableElementHandle.Wrap(_integrator.FindElements(By.XPath(xpath)));

        public void ScrollByMouse(ITableElementHandle element, int scrollY, int scrollX = 0)
        {
            IWebElement webElement = Unwrap(element);
            // The wheel turns with the element as its origin, so the table scrolls and not the
            // page around it.
            SeleniumTableElementHandle.Translate(() =>
                new Actions(((IWrapsDriver)webElement).WrappedDriver)
                    .ScrollFromOrigin(new WheelInputDevice.ScrollOrigin { Element = webElement }, scrollX, scrollY)
                    .Perform());
        }

        public void ScrollByMouse(ITableElementHandle element) =>
            SeleniumTableElementHandle.Translate(() => _integrator.ScrollByMouse(Unwrap(element)));

        public void ExecuteJS(string script) => _integrator.ExecuteJS(script);

        public void ExecuteJS(string script, ITableElementHandle element) =>
            SeleniumTableElementHandle.Translate(() => _integrator.ExecuteJS(script, Unwrap(element)));

        public ChromiumSeleniumIntegrator.ScrollDirection GetHorizontalScrollDirection(ITableElementHandle cell)
        {
            try
            {
                // Compares the focused element's left edge with the cell's: focus left of the cell
                // means scrolling right, and equal edges or no focus mean none.
                var direction = _integrator.ExecuteAndReturnJS(@"var cell = arguments[0];
                    var active = document.activeElement;
                    if (!active) return 'none';
                    var activeRect = active.getBoundingClientRect();
                    var cellRect = cell.getBoundingClientRect();
                    if (activeRect.left < cellRect.left) return 'right';
                    if (activeRect.left > cellRect.left) return 'left';
                    return 'none';", new SeleniumElementWrapper(Unwrap(cell)))?.ToString();
                switch (direction)
                {
                    case "left":
                        return ChromiumSeleniumIntegrator.ScrollDirection.Left;
                    case "right":
                        return ChromiumSeleniumIntegrator.ScrollDirection.Right;
                    default:
                        return ChromiumSeleniumIntegrator.ScrollDirection.None;
                }
            }
            catch (Exception)
            {
                // A failed script defaults to Right rather than None, so callers keep moving
                // instead of stopping.
                return ChromiumSeleniumIntegrator.ScrollDirection.Right;
            }
        }

        public bool IsCellInWindow(ITableElementHandle cell)
        {
            try
            {
                // Only horizontal containment is checked; a cell that is off screen vertically
                // still counts as in the window.
                return _integrator.ExecuteAndReturnJS(@"var r = arguments[0].getBoundingClientRect();
                    return r.left >= 0 && r.right <= (window.innerWidth || document.documentElement.clientWidth);",
                    new SeleniumElementWrapper(Unwrap(cell))) is true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SendTabToActiveElement() => _integrator.SendKeysToActiveElement(Keys.Tab);

        private static IWebElement Unwrap(ITableElementHandle handle)
            => ((SeleniumTableElementHandle)handle).Element;
    }
}
