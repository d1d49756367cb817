using System.Text.Json;
using Microsoft.Playwright;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools;

/// <summary>
/// Turns the Playwright selector a command was given into selectors the script player can run on
/// its own: XPath and CSS candidates built from the element's id, naming attributes and text, and
/// its absolute XPath, each with the number of elements it matches in the element's document.
/// </summary>
public static class SelectorExtractor
{
    /// <summary>
    /// Runs in the page on the element; returns the candidates as JSON in the
    /// <see cref="SelectorResult"/> shape, most robust first.
    /// </summary>
    private const string CandidatesScript = @"(el, target) => {
  const doc = el.ownerDocument;
  const literal = s => !s.includes(""'"") ? ""'"" + s + ""'"" : !s.includes('""') ? '""' + s + '""' : ""concat('"" + s.split(""'"").join(""', \""'\"", '"") + ""')"";
  const tag = el.tagName.toLowerCase();
  const found = [];
  const add = (selector, type, strategy) => {
    if (found.some(f => f.selector === selector)) { return; }
    let nodes = [];
    try {
      if (type === 'XPath') {
        const result = doc.evaluate(selector, doc, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null);
        for (let i = 0; i < result.snapshotLength; i++) { nodes.push(result.snapshotItem(i)); }
      } else {
        nodes = Array.from(doc.querySelectorAll(selector));
      }
    } catch (e) { return; }
    found.push({ selector, type, target, strategy, elementCount: nodes.length, elementMatch: nodes[0] === el });
  };
  if (el.id) {
    add('//*[@id=' + literal(el.id) + ']', 'XPath', 'id');
    add('#' + CSS.escape(el.id), 'Css', 'id');
  }
  for (const name of ['name', 'data-testid', 'aria-label', 'placeholder', 'title']) {
    const value = el.getAttribute(name);
    if (value) { add('//' + tag + '[@' + name + '=' + literal(value) + ']', 'XPath', name); }
  }
  const text = (el.textContent || '').replace(/\s+/g, ' ').trim();
  if (text && text.length <= 80) { add('//' + tag + '[normalize-space(.)=' + literal(text) + ']', 'XPath', 'text'); }
  const steps = [];
  for (let node = el; node && node.nodeType === 1; node = node.parentElement) {
    let index = 1;
    for (let sibling = node.previousElementSibling; sibling; sibling = sibling.previousElementSibling) {
      if (sibling.tagName === node.tagName) { index++; }
    }
    steps.unshift(node.tagName.toLowerCase() + '[' + index + ']');
  }
  add('/' + steps.join('/'), 'XPath', 'absolute');
  return JSON.stringify(found);
}";

    /// <summary>
    /// The candidates for the first element <paramref name="selector"/> matches; none when it
    /// matches nothing, so a wrong selector fails in the command itself and not here.
    /// </summary>
    public static async Task<SelectorResult[]> GenerateSelectorsAsync(IPage page, string selector, TargetType target)
    {
        var locator = page.Locator(selector);
        if (await locator.CountAsync() == 0)
        {
            return Array.Empty<SelectorResult>();
        }

        var json = await locator.First.EvaluateAsync<string>(CandidatesScript, target.ToString());
        return JsonSerializer.Deserialize<SelectorResult[]>(json) ?? Array.Empty<SelectorResult>();
    }
}
