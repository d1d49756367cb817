/*
 * Adapts a live ITableElementHandle to ICyvovelTableElement so that table code can query page
 * elements by XPath and read their text and attributes. Each element found is wrapped again in a
 * LiveTableElement, while AsHTMLElement turns the element's outerHTML into a static
 * HTMLTableElement.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;
using TelraVan.Player.PlayableScript;
namespace PlayerLogic.WebPlayer.Tables
{
  public class LiveTableElement : ICyvovelTableElement
  {
    private readonly ITableElementHandle _element;
    public LiveTableElement(ITableElementHandle element)
    {
      _element = element;
    }

    public ITableElementHandle Handle => _element;
    
    public string Id => _element.GetAttribute("id") ?? string.Empty;

    /// <summary>
    /// A live element has no source line position, so reading this always throws
    /// NotSupportedException.
    /// </summary>
    public int LinePosition => throw new NotSupportedException();

    public string InnerText => _element.Text;

    public ICyvovelTableElement FindElement(string xpath)
    {
      try
      {
        return new LiveTableElement(_element.FindElement(xpath));
      }
      catch (TableElementNotFoundException)
      {
        throw;
      }
    }

    public List<ICyvovelTableElement> FindElements(string xpath)
    {
      return _element.FindElements(xpath).Select(x => (ICyvovelTableElement)new LiveTableElement(x)).ToList();
    }

    /// <summary>
    /// Returns the texts of the elements matched by elementsXpath, ordered by a number read from an
    /// attribute relative to each element. Elements without a number that parses are dropped, and
    /// equal numbers keep their found order because OrderBy is stable.
    /// </summary>
    public List<string> FindSortedElementsText(string elementsXpath, string sortAttrXpath)
    {
      return _element.FindElements(elementsXpath)
        .Select(h => new { Text = h.Text, Index = GetParentIndex(h, sortAttrXpath) })
        .Where(e => e.Index != int.MaxValue)
        .OrderBy(e => e.Index)
        .Select(e => e.Text)
        .ToList();
    }

    private static int GetParentIndex(ITableElementHandle element, string sortAttrXpath)
    {
      try
      {
        // The path is split at "@" with the character before it dropped, e.g. "../@data-index"
        // gives XPath ".." and attribute "data-index".
        string xpath = sortAttrXpath.Substring(0, sortAttrXpath.IndexOf("@") - 1);
        var parentElement = element.FindElement(xpath);
        string attributeName = sortAttrXpath.Substring(sortAttrXpath.IndexOf("@") + 1);
        if (parentElement != null && int.TryParse(parentElement.GetAttribute(attributeName), out int index))
        {
          return index;
        }
        return int.MaxValue;
      }
      catch (TableElementNotFoundException)
      {
        return int.MaxValue;
      }
    }

    public List<string> FindElementsText(string xpath)
    {
      return _element.FindElements(xpath).Select(x => x.Text).ToList();
    }

    public string GetAttribute(string attributeName, string defaultValueToReturn)
    {
      return _element.GetAttribute(attributeName) ?? defaultValueToReturn;
    }

    public bool HasAttribute(string attributeName)
    {
      return _element.GetAttribute(attributeName) != null;
    }
    /// <summary>
    /// Counts only the element siblings before this one, so a first child gives 0.
    /// </summary>
    public int GetPrecedingSiblingsCount()
    {
      // Use XPath to find all preceding siblings, then count them
      var precedingSiblings = FindElements("./preceding-sibling::*");
      return precedingSiblings.Count;
    }

    /// <summary>
    /// Builds an XPath relative to the enclosing table by walking up with "..", prefixing each step
    /// with the lowercase tag and its position among same-tag siblings. E.g. the second td of the
    /// third row under tbody gives "./tbody[1]/tr[3]/td[2]". The walk stops once the parent is a
    /// table, which is not included. Any error also stops it and returns what was built so far,
    /// possibly just ".".
    /// </summary>
    public string GetXpath()
    {
      var current = _element;
      var xpathBuilder = new StringBuilder();

      while (current != null)
      {
        try
        {
          var parent = current.FindElement("..");
          string tagName = current.TagName.ToLower();
          int elementIndex = GetElementIndex(parent, current);

          xpathBuilder.Insert(0, "/" + tagName + (elementIndex >= 1 ? $"[{elementIndex}]" : ""));

          current = parent;

          if (parent.TagName.ToLower() == "table")
            break;
        }
        catch (Exception)
        {
          break;
        }
      }

      return xpathBuilder.Insert(0, ".").ToString();
    }

    /// <summary>
    /// Counts the siblings that share the child's tag, ignoring case, up to and including the
    /// child, which gives its 1-based XPath position. It returns 1 when the child is not among the
    /// siblings.
    /// </summary>
    private static int GetElementIndex(ITableElementHandle parent, ITableElementHandle child)
    {
      var siblings = parent.FindElements("./*");
      int index = 0;

      foreach (var sibling in siblings)
      {
        if (sibling.TagName.Equals(child.TagName, StringComparison.OrdinalIgnoreCase))
        {
          index++;
        }
        if(sibling.IsSameElementAs(child))
          return index;
      }
      return 1; // XPath is 1-based
    }

        /// <summary>
        /// The result is a snapshot: later changes on the page do not show up in it.
        /// </summary>
        public ICyvovelTableElement AsHTMLElement()
        {
            string outerHtml = _element.GetAttribute("outerHTML") ?? string.Empty;
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(outerHtml);
            return new HTMLTableElement(htmlDoc.DocumentNode);
        }

        public string GetTextUsingJavascript()
        {
            return _element.GetInnerTextByJs();
        }

        public string GetTagName()
        {
            return _element.TagName;
        }

        public void RemoveHiddenChildren(ICollection<string> conditions)
        {
        }
    }
}
