using System.Text.Json;
using Microsoft.Playwright;
using TelraVan.WebRecorder.Model;
using Cyvovel.Infra.Log;
using NLog;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Builds the outer HTML the player learns a healing rule from.
///
/// The healing rule is recorded once and replayed against every change to the page, so the
/// element it targets has to stand on its own. For a Playwright recording that means a
/// <c>WebCssFrame</c> step pointing at the enclosing <c>&lt;iframe&gt;</c>, ahead of the rest.
/// </summary>
internal static class PlaywrightHtmlMarker
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private const int MaxFrameDepth = 6;
    internal const string WordAttribute = "cyvovel-word";

    private const string MarkScript = @"(word) => {
    const search = (word || '').replace('or dropdown', '');
    if (!search.trim()) return false;

    // An XPath string literal: concat(...) when the value contains an apostrophe.
    const literal = (value) => value.includes(""'"")
        ? ""concat('"" + value.split(""'"").join(""', \""'\"", '"") + ""')""
        : ""'"" + value + ""'"";

    const lc = ""'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'"";
    const needle = ""translate(normalize-space("" + literal(search) + ""), "" + lc + "")"";
    const has = (what) => ""contains(translate(normalize-space("" + what + ""), "" + lc + ""), "" + needle + "")"";

    const xpath = ""//*[not(ancestor::*[contains(@style,'display: none;')]) and (""
        + [has(""text()""), has(""@value""), has(""@placeholder""), has(""@aria-label""), has(""@title"")].join("" or "")
        + "")]"";

    let found = false;
    const mark = (node) => { node.setAttribute('cyvovel-word', 'true'); found = true; };

    const snapshot = document.evaluate(xpath, document, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null);
    for (let i = 0; i < snapshot.snapshotLength; i++) {
        mark(snapshot.snapshotItem(i));
    }

    // SAP WebGUI access keys: the first letter lives in its own <span class=""urAccessKey"">, so
    // the button's text never contains the whole word and the search above cannot match it.
    const rest = search.slice(1).toLowerCase();
    const first = search.slice(0, 1).toLowerCase();
    if (rest) {
        const accessKeyXpath = ""//*[contains(@class, 'lsButton__text') and contains(translate(normalize-space(.), ""
            + lc + ""), "" + literal(rest) + "") and .//*[@class='urAccessKey' and translate(., "" + lc + "") = ""
            + literal(first) + ""]]"";
        const extra = document.evaluate(accessKeyXpath, document, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null);
        for (let i = 0; i < extra.snapshotLength; i++) {
            const node = extra.snapshotItem(i);
            const visible = node.offsetParent !== null || node.getClientRects().length > 0;
            if (visible && !node.disabled) {
                mark(node);
            }
        }
    }

    return found;
}";

    private const string UnmarkScript = @"() => {
    document.querySelectorAll('[cyvovel-word]').forEach(el => el.removeAttribute('cyvovel-word'));
}";

    // If a modal/dialog is open, return its own outer HTML so the recorded version of
    // the element is valid markup. Otherwise null.
    private const string ActiveModalScript = @"() => {
    const modals = document.querySelectorAll(""[role='dialog'], dialog[open], [aria-modal='true']"");
    for (const modal of modals) {
        if (modal.offsetParent !== null || modal.getClientRects().length > 0) {
            return modal.outerHTML;
        }
    }
    return null;
}";

    // Walk the frames and collect an HTML per frame that contains the
    // word. Everything found is collected, because a healing rule may hold several
    // HTMLs and is allowed to heal in more than one place (HealingRule.ShouldHeal).
    internal static async Task CollectAsync(IPage page, string word, bool isInput, List<string> htmls, bool isTypingInsideInput)
    {
        // FramesToSearch yields only frames at depth MaxFrameDepth or less and skips child frames
        // whose iframe element is hidden, so those frames never add HTML.
        foreach (var (frame, depth) in FramesToSearch(page))
        {
            // Only the top frame (depth 0) may return an open dialog's markup instead of the whole
            // document; child frames always return their full content.
            var html = await SearchFrameAsync(page, frame, word, isTypingInsideInput, preferActiveModal: depth == 0);
            
                // A frame that has no match, or that fails during the search, returns null and
                // adds nothing, so htmls can stay unchanged.
                if (html != null)
                {
                    htmls.Add(html);
                }
        }
    }

     /// <summary>
     /// Unlike CollectAsync, this never prefers the active modal and records the iframe path of
     /// each match next to its HTML.
     /// </summary>
     internal static async Task CollectWithIframePathAsync(
        IPage page,
        string word,
        bool isInput,
        List<(string html, List<DomData> iframePath)> results,
        bool isTypingInsideInput)
    {
        Logger.Info(LogCyvovelContext.Player, $"[PlaywrightHealing] Searching for '{word}' (isInput={isInput}, isTypingInsideInput={isTypingInsideInput})");
        
        foreach (var (frame, depth) in FramesToSearch(page))
        {
            var html = await SearchFrameAsync(
                page, 
                frame, 
                word, 
                isTypingInsideInput, 
                preferActiveModal: false);
            
            if (html != null)
            {
                // The top frame has no parent, so its path is an empty list; the removal below
                // relies on that.
                var fullPath = await BuildFramePathAsync(frame);
                
                Logger.Info(LogCyvovelContext.Player, $"[PlaywrightHealing] Match at depth {depth}, html={html.Length} chars, " +
                    $"path=[{string.Join(" > ", fullPath.Select(d => $"{d.Type}:{d.Value}"))}]");
                
                results.Add((html, fullPath));
            }
        }
        
        // The healing rule targets a frame; a match at the top level overrides every one
        // found inside a frame, so such a result would be dropped when the rule is applied.
        if (results.Any(r => r.iframePath.Count > 0))
        {
            // If matches exist only at the top level, none are removed, because the removal runs
            // only when some match has a non-empty path.
            int dropped = results.RemoveAll(r => r.iframePath.Count == 0);
            if (dropped > 0)
            {
                Logger.Info(LogCyvovelContext.Player, $"[PlaywrightHealing] Dropped {dropped} top-level result(s); the word is also inside an iframe.");
            }
        }

        Logger.Info(LogCyvovelContext.Player, $"[PlaywrightHealing] {results.Count} result(s).");
    }

    private static async Task<string?> SearchFrameAsync(
    IPage page,
    IFrame frame,
    string word,
    bool isTypingInsideInput,
    bool preferActiveModal)
    {
        try
        {
            // MarkScript returns false for a blank word, so nothing is marked and nothing needs to
            // be undone.
            bool found = await frame.EvaluateAsync<bool>(MarkScript, word);
            
            if (!found)
            {
                return null;
            }

            // The word attribute is still on the matched elements while the HTML is read, so the
            // returned markup carries it.
            string? html = null;
            
            if (preferActiveModal)
            {
                html = await frame.EvaluateAsync<string?>(ActiveModalScript);
                if (html != null && !html.Contains(WordAttribute, StringComparison.Ordinal))
                {
                    html = null;
                }
            }

            // With no visible dialog, or a dialog that holds no marked element, the frame falls
            // back to its whole document.
            html ??= await frame.ContentAsync();

            // When typing inside an input, HTML with no "<input" tag is rejected. The marks are
            // still removed first so they are not left behind.
            if (isTypingInsideInput && !html.Contains("<input", StringComparison.OrdinalIgnoreCase))
            {
                await UnmarkAsync(frame);
                return null;
            }

            await UnmarkAsync(frame);
            
            return html;
        }
        catch (Exception ex)
        {
            // If marking fails partway, UnmarkAsync is not called, and any attributes already set
            // stay on the page.
            Logger.Warn(ex, LogCyvovelContext.Player, "[PlaywrightHealing] Could not search frame " + Describe(frame) + ".");
            return null;
        }
    }

    private static async Task UnmarkAsync(IFrame frame)
    {
        try
        {
            // This clears every element carrying the attribute in the frame, not only those marked
            // by this search.
            await frame.EvaluateAsync(UnmarkScript);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, LogCyvovelContext.Player, "[PlaywrightHealing] Could not remove the word attribute.");
        }
    }

    private static IEnumerable<(IFrame Frame, int Depth)> FramesToSearch(IPage page)
    {
        foreach (var frame in page.Frames)
        {
            int depth = DepthOf(frame);
            // Depth counts parent frames, so with MaxFrameDepth 6 a frame nested seven levels down
            // is skipped.
            if (depth > MaxFrameDepth)
            {
                continue;
            }

            // A child frame collapsed by the enclosing iframe's visibility:hidden cannot host
            // the word, and learning a healing rule from it makes the whole suite fail when
            // the recording is replayed and that frame never paints. The top frame is always
            // searched - its own visibility:hidden contains its children exactly like any
            // other frame's content, so it must not be rejected along with its children.
            if (depth > 0 && !IsFrameElementVisible(frame))
            {
                continue;
            }

            yield return (frame, depth);
        }
    }

    private static int DepthOf(IFrame frame)
    {
        int depth = 0;
        for (var parent = frame.ParentFrame; parent != null; parent = parent.ParentFrame)
        {
            depth++;
        }
        return depth;
    }

    private static bool IsFrameElementVisible(IFrame frame)
    {
        try
        {
            // This blocks on the async calls because it runs inside a synchronous iterator, where
            // await cannot be used.
            var element = frame.FrameElementAsync().GetAwaiter().GetResult();
            return element.IsVisibleAsync().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // A frame whose element can no longer be inspected is searched rather than
            // silently skipped - skipping it is what produced the wrong HTML in the first place.
            return true;
        }
    }

    private static async Task<List<DomData>> BuildFramePathAsync(IFrame frame)
    {
        // One iframe hop per ancestor, outermost first.
        var ancestors = new List<IFrame>();
        // The loop stops at the top frame because that frame has no parent. For a frame two levels
        // down, the list holds its parent, then the frame itself.
        for (IFrame? current = frame; current?.ParentFrame != null; current = current.ParentFrame)
        {
            // Inserting at the front puts the outermost frame first, matching the order in which
            // the iframe steps are replayed.
            ancestors.Insert(0, current);
        }

        var path = new List<DomData>();
        foreach (var ancestor in ancestors)
        {
            path.Add(await DescribeFrameElementAsync(ancestor));
        }

        return path;
    }

    private static async Task<DomData> DescribeFrameElementAsync(IFrame frame)
    {
        try
        {
            var element = await frame.FrameElementAsync();

            // The first non-empty attribute among id, name, title and src is used. Otherwise the
            // position among the document's iframes is used, starting at 1, so the third iframe
            // gives nth-of-type(3) and (//iframe)[3].
            const string Script = @"(el) => {
    const attr = (n) => el.getAttribute(n) || '';
    for (const name of ['id', 'name', 'title', 'src']) {
        const value = attr(name);
        if (value) {
            return ['iframe[' + name + '=""' + value + '""]', '//iframe[@' + name + ""='"" + value + ""']""];
        }
    }
    const all = Array.from(el.ownerDocument.querySelectorAll('iframe'));
    const index = all.indexOf(el) + 1;
    return ['iframe:nth-of-type(' + index + ')', '(//iframe)[' + index + ']'];
}";
            var selectors = await element.EvaluateAsync<string[]>(Script);
            if (selectors != null && selectors.Length == 2)
            {
                return new DomData("iframe", selectors[0], selectors[1]);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, LogCyvovelContext.Player, "[PlaywrightHealing] Could not describe frame " + Describe(frame) + "; falling back to a bare iframe step.");
        }

        // A plain "iframe" step matches any iframe; it is used when the element cannot be
        // described.
        return new DomData("iframe", "iframe", "//iframe");
    }

    // Finds elements inside a frame by their rendered text.
    // Returns one ElementMatch per matching element (even at the top level, with an empty
    // iframe hierarchy).
    private const string VisibleTextScript = @"(searchText) => {
    const needle = (searchText || '').trim().toLowerCase();
    if (!needle) return [];

    const visible = (el) => {
        if (!el.getClientRects || el.getClientRects().length === 0) return false;
        const style = window.getComputedStyle(el);
        return style.visibility !== 'hidden' && style.display !== 'none';
    };

    const out = [];
    for (const el of document.querySelectorAll('*')) {
        const text = (el.innerText || el.textContent || '').trim();
        if (!text || !text.toLowerCase().includes(needle)) continue;
        if (!visible(el)) continue;

        // Keep only the innermost element carrying the text.
        if (Array.from(el.children).some(child =>
            (child.innerText || child.textContent || '').toLowerCase().includes(needle))) continue;

        out.push([el.tagName.toLowerCase(), text.slice(0, 500), el.outerHTML.slice(0, 20000)]);
        if (out.length >= 50) break;
    }

    return out;
}";
    internal static async Task<List<ElementMatch>> FindByVisibleTextAsync(IPage page, string searchText)
    {
        var matches = new List<ElementMatch>();
        // The script would return no matches for blank text anyway; returning early also skips
        // walking the frames.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return matches;
        }

        foreach (var (frame, _) in FramesToSearch(page))
        {
            JsonElement found;
            try
            {
               found = await frame.EvaluateAsync<JsonElement>(VisibleTextScript, searchText);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, LogCyvovelContext.Player, "[PlaywrightHealing] Could not search frame " + Describe(frame) + " by visible text.");
                continue;
            }

            // A result that is not an array, or an empty one, skips building the frame path.
            if (found.ValueKind != JsonValueKind.Array || found.GetArrayLength() == 0)
            {
                continue;
            }

            var frameHierarchy = await BuildFramePathAsync(frame);
            foreach (var item in found.EnumerateArray())
            {
                // Each entry must be exactly [tag, text, html]; any other shape is skipped.
                if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 3)
                {
                    continue;
                }

                matches.Add(new ElementMatch
                {
                    TagName = item[0].GetString() ?? string.Empty,
                    VisibleText = item[1].GetString() ?? string.Empty,
                    OuterHtml = item[2].GetString() ?? string.Empty,
                    IframeHierarchy = frameHierarchy.ToList()
                });
            }
        }

        Logger.Info(LogCyvovelContext.Player, $"[PlaywrightHealing] '{searchText}' matched {matches.Count} element(s) by visible text.");
        return matches;
    }

    private static string Describe(IFrame frame) =>
        string.IsNullOrEmpty(frame.Name) ? frame.Url : $"{frame.Name} ({frame.Url})";
}
