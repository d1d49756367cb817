using OpenQA.Selenium;
using PlayerLogic.WebPlayer.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerLogic.WebPlayer.Selenium.Tables
{
    /// <summary>
    /// Wraps a Selenium <see cref="IWebElement"/> as the table helper's
    /// <see cref="ITableElementHandle"/>. Selenium's element errors are rethrown as the table
    /// exceptions the helper catches.
    /// </summary>
    internal sealed class SeleniumTableElementHandle : ITableElementHandle
    {
        internal SeleniumTableElementHandle(IWebElement element) => Element = element;

        /// <summary>The wrapped Selenium element.</summary>
        internal IWebElement Element { get; }

        public string GetAttribute(string name) => Translate(() => Element.GetAttribute(name));

        public string GetDomAttribute(string name) => Translate(() => Element.GetDomAttribute(name));

        public string GetDomProperty(string name) => Translate(() => Element.GetDomProperty(name));

        public string TagName => Translate(() => Element.TagName);

        public string Text => Translate(() => Element.Text);

        public IReadOnlyList<ITableElementHandle> FindElements(string xpath) =>
            Translate(() => Wrap(Element.FindElements(By.XPath(xpath))));

        public ITableElementHandle FindElement(string xpath) =>
            Translate(() => new SeleniumTableElementHandle(Element.FindElement(By.XPath(xpath))));

        public void Click() => Translate(() => Element.Click());

        public void SendKeys(string text) => Translate(() => Element.SendKeys(text));

        /// <summary>
        /// The key is named as in <see cref="Keys"/> (e.g. "Home"); a name that is not a field
        /// there is sent as typed text.
        /// </summary>
        public void PressKey(string key) =>
            Translate(() => Element.SendKeys(typeof(Keys).GetField(key)?.GetValue(null) as string ?? key));

        public string GetInnerTextByJs() =>
            Translate(() => ((IJavaScriptExecutor)((IWrapsDriver)Element).WrappedDriver)
                .ExecuteScript("return arguments[0].innerText;", Element)?.ToString());

        public bool IsSameElementAs(ITableElementHandle other) =>
            other is SeleniumTableElementHandle theirs && Element.Equals(theirs.Element);

        internal static IReadOnlyList<ITableElementHandle> Wrap(IEnumerable<IWebElement> elements) =>
            elements.Select(element => (ITableElementHandle)new SeleniumTableElementHandle(element)).ToList();

        internal static void Translate(Action action) => Translate(() =>
        {
            action();
            return true;
        });

        /// <summary>
        /// Stale, missing and not-interactable elements (a click intercepted by another element
        /// included) become the matching table exceptions; other errors pass unchanged.
        /// </summary>
        internal static T Translate<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (StaleElementReferenceException ex)
            {
                throw new TableElementStaleException(ex.Message, ex);
            }
            catch (NoSuchElementException ex)
            {
                throw new TableElementNotFoundException(ex.Message, ex);
            }
            catch (ElementNotInteractableException ex)
            {
                throw new TableElementNotInteractableException(ex.Message, ex);
            }
        }
    }
}
