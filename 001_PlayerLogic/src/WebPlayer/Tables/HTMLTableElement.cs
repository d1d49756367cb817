/*
 * Adapts an HtmlAgilityPack node to ICyvovelTableElement so table lookups can run on parsed HTML
 * rather than a live page. XPath queries return new wrappers around the matched nodes, and the
 * text helpers fall back to a title attribute when inner text is empty. A sorted variant orders
 * texts by an integer read relative to each element. RemoveHiddenChildren edits the parsed tree
 * itself, so later queries through any wrapper on the same document no longer see removed nodes.
 */
using HtmlAgilityPack;
using TelraVan.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerLogic.WebPlayer.Tables
{
    /// <summary>
    /// Wraps a parsed HtmlAgilityPack node so it can be used for table lookups through
    /// ICyvovelTableElement.
    /// </summary>
    public class HTMLTableElement : ICyvovelTableElement
    {
        private HtmlNode _htmlElement;
        public string Id
        {
            get { return _htmlElement.Id; }
        }
        public int LinePosition
        {
            get { return _htmlElement.LinePosition; }
        }
        public string InnerText
        {
            get { return _htmlElement.InnerText; }
        }

        public HTMLTableElement(HtmlNode htmlElement)
        {
            _htmlElement = htmlElement;
        }

        public ICyvovelTableElement AsHTMLElement()
        {
            return this;
        }

        public string GetAttribute(string attributeName, string defaultValueToReturn)
        {
            return _htmlElement.GetAttributeValue(attributeName, defaultValueToReturn);
        }

        /// <summary>
        /// No script runs on a parsed node, so this returns the node's inner text.
        /// </summary>
        public string GetTextUsingJavascript()
        {
            return InnerText;
        }

        public string GetTagName()
        {
            return _htmlElement.Name;
        }

        /// <summary>
        /// Find single element
        /// </summary>
        public ICyvovelTableElement FindElement(string xpath)
        {
            // Returns null, not an exception, when nothing matches.
            var element = _htmlElement.SelectSingleNode(xpath);
            if (element == null)
            {
                return null;
            }
            return new HTMLTableElement(element);
        }

        /// <summary>
        /// Indicate if has attribute
        /// </summary>
        public bool HasAttribute(string attributeName)
        {
            return _htmlElement.Attributes.Contains(attributeName);
        }

        /// <summary>
        /// Count preceding siblings
        /// </summary>
        public int GetPrecedingSiblingsCount()
        {
            // Counts one for the node itself plus one for each previous sibling node, text nodes
            // included, so a first child returns 1.
            int count = 0;
            HtmlNode node = _htmlElement;
            while(node != null)
            {
                node = node.PreviousSibling;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Get xpath
        /// </summary>
        public string GetXpath()
        {
            // Drops the first step of the node's absolute XPath and makes the rest relative, so
            // /html[1]/body[1]/table[1] becomes ./body[1]/table[1].
            return "." + _htmlElement.XPath.Substring(_htmlElement.XPath.IndexOf('/', 1));
        }

        /// <summary>
        /// Find multiple elements
        /// </summary>
        public List<ICyvovelTableElement> FindElements(string xpath)
        {
            // No match yields null rather than an empty list, unlike FindElementsText.
            var elements = _htmlElement.SelectNodes(xpath);
            if (elements == null)
            {
                return null;
            }
            return elements.Select(h => new HTMLTableElement(h)).ToList<ICyvovelTableElement>();
        }

        /// <summary>
        /// Remove hidden children
        /// </summary>
        public void RemoveHiddenChildren(ICollection<string> conditions)
        {
            // Each condition is an XPath evaluated from this node after the earlier removals, and
            // every node it matches is detached from the parsed document.
            foreach (var cond in conditions)
            {
                var element = _htmlElement.SelectNodes(cond);

                if (element != null)
                {
                    foreach (var child in element)
                    {
                        child.Remove();
                    }
                }
            }
        }

        /// <summary>
        /// Find multiple elements text
        /// </summary>
        public List<string> FindElementsText(string xpath)
        {
            // Empty inner text falls back to the title attribute or an empty string, and no match
            // yields an empty list.
            return (_htmlElement.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>()).Select(h => !string.IsNullOrEmpty(h.InnerText) ? h.InnerText : h.GetAttributeValue("title","")).ToList<string>();
        }

        public List<string> FindSortedElementsText(string elementsXpath, string sortAttrXpath)
        {
            var elements = _htmlElement.SelectNodes(elementsXpath) ?? Enumerable.Empty<HtmlNode>();
            // Elements whose sort value parses as -1 are dropped. The rest are ordered by value,
            // and equal values keep document order because OrderBy is stable: values 2, 1 and
            // missing give the texts in order 1, 2, missing.
            var sorted = elements
                .Select(h => new { Text = !string.IsNullOrEmpty(h.InnerText) ? h.InnerText : h.GetAttributeValue("title", ""), Index = GetParentIndex(h, sortAttrXpath) })
                .Where(e => e.Index != -1)
                .OrderBy(e => e.Index)
                .Select(e => e.Text);
            return sorted.ToList();
        }

        /// <summary>
        /// Evaluates sortAttrXpath relative to the element and parses its string value as an
        /// integer. A missing or non-integer value, or any exception, gives int.MaxValue so that
        /// element sorts last.
        /// </summary>
        private int GetParentIndex(HtmlNode element, string sortAttrXpath)
        {
            try
            {
                var navigator = (HtmlAgilityPack.HtmlNodeNavigator)element.CreateNavigator();
                var sortAttrArrowElement = navigator.SelectSingleNode(sortAttrXpath);
                int sortIndex;
                if (sortAttrArrowElement != null && int.TryParse(sortAttrArrowElement.Value, out sortIndex))
                {
                    return sortIndex;
                }
                return int.MaxValue; //return max value in order to put it last in the order (via linq)
            }
            catch (System.Exception)
            {
                return int.MaxValue;
            }
        }
    }
}
