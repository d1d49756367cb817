/*
 * Reduces captured page HTML and screenshots to smaller pieces for AI-driven steps of a web
 * instruction player. For scroll requests, GetOptionalHtmlsForScroll collects marked HTML
 * documents from the automation integrator. FindAndWrapElementsForScroll then strips each document
 * and climbs from every element carrying a cyvovel-word attribute to a scrollable table container.
 * BuildFormattedString joins the kept containers into one bracketed string. A set of string
 * helpers labelled as steps sanitizes markup, drops style attributes, cuts markup to about 50,000
 * characters near a target word, shrinks large base64 screenshots and guesses that target word
 * from instruction text, while GetAutNameAsync resolves an application name from the instruction's
 * rule file and caches it on the instruction.
 */
using HtmlAgilityPack;
using Cyvovel.Infra.Log;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Context;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionAIPlayer : InstructionAIPlayer
    {
        #region HTML Processing

        // Helper method to find and wrap elements for scroll operations
        private string[] FindAndWrapElementsForScroll(List<string> htmls)
        {
            // Starts empty and only grows, so an empty input list or one with no usable containers
            // yields an empty array rather than null.
            string[] s = new string[0];
            foreach (string html in htmls)
            {

                // Each string is parsed as its own document and nodes are never compared across
                // documents, so the same container captured in two snapshots can appear twice in
                // the result.
                HtmlDocument htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);
                // SelectSingleNode removes only the first head element, and the null-conditional
                // call skips documents that have none.
                htmlDocument.DocumentNode.SelectSingleNode("//head")?.Remove();

                // Remove unwanted nodes
                foreach (HtmlNode node in htmlDocument.DocumentNode.SelectNodes("//style") ?? Enumerable.Empty<HtmlNode>())
                    node.Remove();
                foreach (HtmlNode node in htmlDocument.DocumentNode.SelectNodes("//script") ?? Enumerable.Empty<HtmlNode>())
                    node.Remove();
                // Comment nodes go too, so they never count toward the 100,000-character limits
                // applied to containers below.
                foreach (HtmlNode node in htmlDocument.DocumentNode.SelectNodes("//comment()") ?? Enumerable.Empty<HtmlNode>())
                    node.Remove();

                // Elements whose class contains windowViewMode-minimized are removed with their
                // whole subtree; XPath contains is a case-sensitive substring test, and ToList
                // copies the matches before any removal changes the tree.
                var removedNoes = htmlDocument.DocumentNode.SelectNodes("//*[contains(@class,'windowViewMode-minimized')]")?.ToList();

                if (removedNoes != null)
                {
                    foreach (var n in removedNoes)
                    {
                        n.Remove();
                    }
                }

                // Remove all attributes except whitelisted ones
                StripAllAttributesExceptWhitelist(htmlDocument.DocumentNode);

                // Every element carrying a cyvovel-word attribute, whatever its value, is a
                // starting point; the query runs after attribute stripping, so it finds only what
                // that stripping left.
                string populationSql = $"//*[@cyvovel-word]";

                var elementsWithCyvovelWord = htmlDocument.DocumentNode.SelectNodes(populationSql)?.ToList();

                // Tracks containers already marked in this document, so a container shared by
                // several marked elements is marked once.
                var wrappersToKeep = new HashSet<HtmlNode>();

                if (elementsWithCyvovelWord != null && elementsWithCyvovelWord.Count > 0)
                {

                    foreach (var element in elementsWithCyvovelWord)
                    {
                        // Logs at most the first 80 characters of the trimmed inner text; Math.Min
                        // keeps Substring in range for shorter text.
                        logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI,
                            $"[AiScroll] Processing element: <{element.Name}> id='{element.GetAttributeValue("id", "")}' text='{element.InnerText?.Trim().Substring(0, Math.Min(element.InnerText?.Trim().Length ?? 0, 80))}'");

                        // Find table container for the element
                        var wrapperNode = FindTableContainerForScroll(element);



                        // Trim excess rows in the table, keeping headers + 5 rows above and 5 below the target scroll row
                        if (wrapperNode != null)
                        {
                            // Rows are trimmed on the table container itself, before the next step
                            // may move wrapperNode one level up.
                            TrimTableRowsPreservingScroll(wrapperNode, 10);
                        }

                        // Check if may be it is too wide
                        if (wrapperNode != null && wrapperNode.ParentNode != null &&
                            wrapperNode.ParentNode.Name != "body" && wrapperNode.ParentNode.Name != "html")
                        {
                            // Climbs exactly one level to take in surrounding markup, unless the
                            // parent is body or html, so the page root is never picked as a
                            // wrapper.
                            wrapperNode = wrapperNode.ParentNode;
                        }

                        // A container qualifies only if its markup is at most 100,000 characters;
                        // a larger one is skipped for this element, and an element with no
                        // scrollable table contributes nothing.
                        if (wrapperNode != null && wrapperNode.NodeType != HtmlNodeType.Document && wrapperNode.OuterHtml.Length <= 100_000 && !wrappersToKeep.Contains(wrapperNode))
                        {
                            wrapperNode.SetAttributeValue("aiwrapper", "true");
                            wrappersToKeep.Add(wrapperNode);
                        }
                    }

                    // Clean up and return results
                    if (wrappersToKeep.Count > 0)
                    {
                        // Reads the markers back from the tree rather than using wrappersToKeep,
                        // so nesting between marked nodes can be checked through their ancestors.
                        var allWrappers = htmlDocument.DocumentNode.SelectNodes("//*[@aiwrapper]")?.ToList();

                        if (allWrappers != null)
                        {
                            // Remove nested wrappers (keep outermost)
                            for (int i = allWrappers.Count - 1; i >= 0; i--)
                            {
                                // Any marked node that has a marked ancestor loses its marker,
                                // leaving only outermost containers, because an outer container
                                // already holds the inner markup.
                                var wrapper = allWrappers[i];
                                if (wrapper.Ancestors().Any(ancestor => ancestor.GetAttributeValue("AiWrapper", "false") == "true"))
                                {
                                    wrapper.Attributes.Remove("AiWrapper");
                                }
                            }

                            // Get final wrappers and clean up attributes
                            allWrappers = htmlDocument.DocumentNode.SelectNodes("//*[@aiwrapper='true']")?.ToList() ?? new List<HtmlNode>();

                            // The wrappers of each input document are added to s, so the method
                            // returns the wrappers from every input document that had any.
                            s = s.Concat(allWrappers.Where(e => e.OuterHtml.Length <= 100_000).Select(e => e.OuterHtml)).ToArray();

                            // The returned strings were already built by ToArray above, so
                            // stripping the markers here changes only the tree, not the returned
                            // text.
                            allWrappers.ForEach(node => node.Attributes.Remove("AiWrapper"));
                        }
                    }
                }
            }
            return s;
        }

        #endregion

        #region Public Utility Methods

        // Get optional HTML elements for scroll operations
        public WordAndHtmls GetOptionalHtmlsForScroll(string word, IWebAutomationIntegrator webAutomationIntegrator)
        {
            try
            {

                // The list is passed in empty and read afterwards, so whatever the integrator adds
                // is the only input to the scroll search.
                List<string> htmls = new List<string>();
                webAutomationIntegrator.GetHtmlsWithMarkWords(word, false, htmls, false);

                // When no container is found, the result still carries the word, with
                // htmlsAsString and htmlsArray left unset.
                WordAndHtmls wordAndHtmls = new WordAndHtmls();

                // Find and wrap scrollable elements
                string[] scrollableHtmlContent = FindAndWrapElementsForScroll(htmls);

                if (scrollableHtmlContent.Length != 0)
                {
                    string formattedString = BuildFormattedString(scrollableHtmlContent);
                    // RemoveCyvovelAttributes runs only on the joined string, so htmlsArray keeps
                    // the markup exactly as FindAndWrapElementsForScroll returned it.
                    formattedString = RemoveCyvovelAttributes(formattedString);
                    wordAndHtmls.htmlsAsString = formattedString;
                    wordAndHtmls.htmlsArray = scrollableHtmlContent;

                }

                wordAndHtmls.word = word;



                return wordAndHtmls;
            }
            catch (Exception e)
            {
                // Any failure, from the integrator or from HTML processing, is logged with its
                // details and replaced by a plain Exception whose message is all a caller sees;
                // the original is not attached as an inner exception.
                logger.Error(e, (LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "Invalid DOM");
                throw new Exception("Invalid DOM");
            }
        }

        // Helper method to clean context HTML isolated from original DOM
        private void CleanTableContext(HtmlNode rootNode)
        {
            // Only the children are cleaned; the root's own attributes stay as they are.
            foreach (var child in rootNode.ChildNodes)
            {
                CleanNodeDeep(child);
            }
        }

        // Recursively clean a node's attributes
        private void CleanNodeDeep(HtmlNode node)
        {
            // Text, comment and document nodes hold no attributes to strip, so recursion stops on
            // them.
            if (node.NodeType != HtmlNodeType.Element)
                return;

            // Keep only needed attributes
            var essentialAttrs = new HashSet<string> { "class" };
            // Only class survives, matched case-insensitively by lowering the name; id, style and
            // data attributes, for example, are all removed.
            if (node.HasAttributes)
            {
                // Iterates from the end so that removing an attribute does not shift the ones
                // still to be visited.
                for (int i = node.Attributes.Count - 1; i >= 0; i--)
                {
                    var attr = node.Attributes[i];
                    if (!essentialAttrs.Contains(attr.Name.ToLower()))
                    {
                        attr.Remove();
                    }
                }
            }

            // Clean all children recursively
            foreach (var child in node.ChildNodes)
            {
                CleanNodeDeep(child);
            }
        }

        #endregion

        #region HTML Utility Methods

        // Remove hidden elements from wrapped HTML
        private string[] RemoveHiddenElementsFromWrappedHtmls(string[] htmls)
        {
            var html = new List<string>();

            foreach (string htmlContent in htmls)
            {

                // Each string is parsed alone, so the output keeps the input order.
                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(htmlContent);

                // XPath to find hidden elements
                string hiddenElementsXPath = "//*[@hidden or @aria-hidden or contains(@style,'display:none') or contains(@style,'visibility:hidden') or contains(@class,'sapUiHidden') or contains(@style,'opacity:0') ]";

                // Find and remove hidden elements
                var hiddenNodes = document.DocumentNode.SelectNodes(hiddenElementsXPath)?.ToList();
                // ToList takes the matches first so the tree is not changed while the query result
                // is walked; removing a node takes its whole subtree with it.
                if (hiddenNodes != null)
                {
                    foreach (var node in hiddenNodes)
                    {
                        node.Remove();
                    }
                }

                // Extract visible HTML content
                var visibleHtml = document.DocumentNode.OuterHtml;
                // A document reduced to whitespace is dropped, so the output array can be shorter
                // and its indexes need not match the input's.
                if (!string.IsNullOrWhiteSpace(visibleHtml))
                {
                    html.Add(visibleHtml);
                }
            }

            return html.ToArray();
        }

        // Find table container for an element
        private static HtmlNode FindTableContainer(HtmlNode element)
        {
            // The element itself is never tested; the first node checked is its parent.
            HtmlNode parentNode = element;
            HtmlNode tableNode = null;

            while (parentNode?.ParentNode != null)
            {
                parentNode = parentNode.ParentNode;

                string nodeId = parentNode.GetAttributeValue("id", "").ToLower();
                string nodeClass = parentNode.GetAttributeValue("class", "").ToLower();
                string nodeRole = parentNode.GetAttributeValue("role", "").ToLower();

                // A parent whose ct attribute is exactly STCS, compared case-sensitively, ends the
                // search at once, ahead of every other rule.
                if (parentNode.GetAttributeValue("ct", "") == "STCS")
                {
                    return parentNode;
                }

                // Class and role were lowercased above, so these substring tests ignore case; a
                // class such as sapUiTable matches through sapuitable.
                bool isTableCandidate =
                    parentNode.Name.Equals("table", StringComparison.OrdinalIgnoreCase) ||
                    nodeRole == "grid" ||
                    nodeRole == "table" ||
                    nodeClass.Contains("sapuitablecnt") ||
                    nodeClass.Contains("sapuicompsmarttable") ||
                    nodeClass.Contains("sapuitable") ||
                    nodeClass.Contains("sapmlist")||
                    nodeClass.Contains("urstcs");

                // Each qualifying ancestor overwrites the previous one, so the outermost candidate
                // below the stop point wins; classes containing urst5 never qualify.
                if (isTableCandidate && !nodeClass.Contains("urst5"))
                {
                    tableNode = parentNode;
                }

                // The stop test runs after the candidate test, so a section container, body, html
                // or node over 1,000,000 characters can itself be returned if it qualified.
                // Example: td inside table inside a div with role grid inside body records the
                // table, then the div, stops at body and returns the div.
                bool isSectionContainer = nodeClass.Contains("sapuxapobjectpagesectioncontainer");
                if (isSectionContainer || parentNode.Name is "body" or "html" || parentNode.OuterHtml.Length > 1_000_000)
                {
                    break;
                }
            }

            // Null when no ancestor qualified before the stop.
            return tableNode;
        }

        // Navigates upward from element to find scroll table container node
        private static HtmlNode FindTableContainerForScroll(HtmlNode element)
        {
            HtmlNode parentNode = element;

            // Matches any descendant whose class or id contains scroll, whose role is scrollbar,
            // or whose class contains SCB; XPath contains is case-sensitive, unlike the lowercased
            // class tests below.
            string scrollChecker = "descendant::*[contains(@class,'scroll') or contains(@id,'scroll') or @role='scrollbar' or contains(@class,'SCB')]";

            while (parentNode?.ParentNode != null)
            {
                parentNode = parentNode.ParentNode;

                // Unlike FindTableContainer, the stop test runs first here, so body, html and
                // nodes over 1,000,000 characters are never returned.
                if (parentNode.Name is "body" or "html" || parentNode.OuterHtml.Length > 1_000_000)
                    break;

                string nodeClass = parentNode.GetAttributeValue("class", "").ToLower();
                string nodeRole = parentNode.GetAttributeValue("role", "").ToLower();

                // Uses the same candidate tests as FindTableContainer, with ct equal to STCS
                // counted as one more candidate and no urst5 exclusion.
                bool isTableCandidate =
                    parentNode.Name.Equals("table", StringComparison.OrdinalIgnoreCase) ||
                    parentNode.GetAttributeValue("ct", "") == "STCS" ||
                    nodeRole == "grid" ||
                    nodeRole == "table" ||
                    nodeClass.Contains("sapuitablecnt") ||
                    nodeClass.Contains("sapuicompsmarttable") ||
                    nodeClass.Contains("sapuitable") ||
                    nodeClass.Contains("sapmlist") ||
                    nodeClass.Contains("urstcs");

                if (!isTableCandidate)
                    continue;

                // Returns the innermost candidate that holds a scroll marker; a candidate without
                // one is passed and the climb goes on. Example: a plain table inside a div with
                // role grid whose subtree also holds an element of class vscroll outside the table
                // returns the div.
                if (parentNode.SelectNodes(scrollChecker) != null)
                {
                    return parentNode;
                }
            }

            // Null means no scrollable table was found; the caller then marks nothing for that
            // element.
            return null;
        }

        // Find closest wrapping element
        private static HtmlNode FindClosestWrappingElement(HtmlNode element, HashSet<string> keywords, bool shouldThereBeAnInputInContainer)
        {
            var currentNode = element;
            // Counts the levels climbed, including a node that stops the climb for size, and sets
            // how far the fallback below reaches.
            var depth = 0;
            HtmlNode? container = null;

            var nodeParentName = currentNode.ParentNode?.Name ?? "";
            while (currentNode.ParentNode != null && currentNode.ParentNode.NodeType != HtmlNodeType.Document && nodeParentName != "" && nodeParentName.ToLower() != "html" && nodeParentName.ToLower() != "body")
            {
                currentNode = currentNode.ParentNode;
                depth++;

                // A node over 100,000 characters stops the climb and is not recorded; any
                // container found below it is kept.
                if (currentNode.OuterHtml.Length > 100_000)
                {
                    break;
                }

                // Each matching ancestor replaces the last, so the outermost match below the stop
                // point wins.
                if (HasWrappingAttributes(currentNode, keywords, shouldThereBeAnInputInContainer))
                {
                    container = currentNode;
                }
                else if (depth >= 16)
                {
                    // From the sixteenth level up, a node that does not match is taken at once if
                    // it meets the input requirement, ending the search even when a match was
                    // recorded lower down.
                    if (!shouldThereBeAnInputInContainer || currentNode.OuterHtml.Contains("<input"))
                    {
                        container = currentNode;
                        return container;
                    }
                }
            }

            if (container != null)
            {
                return container;
            }

            // With nothing found, falls back to the ancestor about half the climbed depth up,
            // skipping body, html and the document. Example: depth 6 takes the first three
            // ancestors and returns the third; depth 0 or 1 takes none and returns null.
            return element.Ancestors()
                .Where(a => a.Name != "body" && a.Name != "html" && a.NodeType != HtmlNodeType.Document)
                .Take(depth / 2)
                .LastOrDefault();
        }

        // Check for wrapping attributes
        private static bool HasWrappingAttributes(HtmlNode node, HashSet<string> keywords, bool shouldThereBeAnInputInContainer)
        {
            // Three tests, each with the same input requirement: an attribute name or value equal
            // to a keyword, a tag name equal to a keyword, or a keyword found inside the class
            // value. Text is lowercased before lookup, so keywords match only if they are
            // lowercase or the set ignores case.
            if (node.Attributes.Any(attr =>
                keywords.Contains(attr.Name.ToLower()) ||
                keywords.Contains(attr.Value.ToLower())))
            {
                // With shouldThereBeAnInputInContainer set, the node's markup must contain the
                // text <input, which counts inputs anywhere among its descendants too.
                if (!shouldThereBeAnInputInContainer || node.OuterHtml.Contains("<input"))
                {
                    return true;
                }
            }

            if (keywords.Contains(node.Name.ToLower()))
            {
                if (!shouldThereBeAnInputInContainer || node.OuterHtml.Contains("<input"))
                {
                    return true;
                }
            }

            if (node.Attributes["class"] != null)
            {
                string classValue = node.Attributes["class"].Value.ToLower();
                // This is a substring test: a keyword form matches the class myform-panel, unlike
                // the exact tests above.
                if (keywords.Any(keyword => classValue.Contains(keyword)))
                {
                    if (!shouldThereBeAnInputInContainer || node.OuterHtml.Contains("<input"))
                    {
                        return true;
                    }
                }
            }

            // A node that matches but lacks a required input falls through every test to false.
            return false;
        }

        #endregion

        #region Helper Methods

        // Build formatted string from content array
        private static string BuildFormattedString(string[] contentArray)
        {
            // Example: two entries A and B become [A],[B]; an empty array would give [].
            string joined = string.Join("],[", contentArray);
            return "[" + joined + "]";
        }

        #endregion

        #region AI Integration Methods

        // Get Aut By Ai
        public async Task<string> GetAutNameAsync(PlayableScriptWebInstruction webInstruction, string screenshot, CancellationToken cancellationToken = default)
        {
            try
            {
                // An AutName already set on the instruction is returned without any lookup.
                if (!string.IsNullOrEmpty(webInstruction.AutName))
                {
                    return webInstruction.AutName;
                }


                string result = MapRuleFileNameToAut(webInstruction.RuleFileName);

                if (result != null)
                {
                    // Caches the mapped name on the instruction; the method does no awaited work,
                    // so it completes synchronously.
                    webInstruction.AutName = result;
                    return await Task.FromResult(result);
                }


                // An unmapped or null rule file gives an empty string and is not cached, so each
                // later call repeats the lookup; null is returned only after an exception.
                return string.Empty;
            }
            catch (Exception e)
            {
                logger.Error(e, (LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "Exception while trying to get aut By AI");
            }
            return null;
        }

        /// <summary>
        /// Looks up the rule file name by exact, case-sensitive key, and several files share a
        /// name, for example both Oracle rule files give Oracle; the dictionary is rebuilt on each
        /// call.
        /// </summary>
        private string MapRuleFileNameToAut(string ruleFileName)
        {
            if (ruleFileName == null)
                return null;

            var mapping = new Dictionary<string, string>
            {
                { RulesConst.FIORI_RULES_FILE_NAME, "Fiori" },
                { RulesConst.ORACLE_WEB_RULES_FILE_NAME, "Oracle" },
                { RulesConst.ORACLE_FUSION_RULES_FILE_NAME, "Oracle" },
                { RulesConst.SALESFORCE_LIGHTNING_RULES_FILE_NAME, "Salesforce" },
                { RulesConst.SAP_PORTAL_RULES_FILE_NAME, "WebGui" },
                { RulesConst.UI5_CONTROLS_RULES_FILE_NAME, "Fiori" },
                { RulesConst.UI5_WEB_COMPONENTS_RULES_FILE_NAME, "Fiori" }
            };

            return mapping.ContainsKey(ruleFileName) ? mapping[ruleFileName] : null;
        }

        public void LogAiSummary()
        {
            aiService.LogSummary();
        }

        // STEP 1: Minimal HTML sanitization - only remove head/scripts/styles, preserve everything else
        private string MinimalSanitizeHtml(string html)
        {
            try
            {
                var htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);

                // Remove unwanted nodes
                string[] unwantedNodesXPaths = new[] { "//head", "//style", "//script" };

                // Unlike FindAndWrapElementsForScroll, comments and attributes are kept, and every
                // head element is removed, not just the first.
                foreach (string unwantedNodesXPath in unwantedNodesXPaths)
                {
                    var nodes = htmlDocument.DocumentNode.SelectNodes(unwantedNodesXPath);

                    if (nodes != null)
                    {
                        foreach (var node in nodes)
                        {
                            node.Remove();
                        }
                    }
                }


                // Returns the whole serialized document; on a parse or removal failure the input
                // comes back unchanged.
                return htmlDocument.DocumentNode.OuterHtml;
            }
            catch (Exception e)
            {
                logger.Error(e, (LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "Error in minimal HTML sanitization");
                return html;
            }
        }

        // STEP 2: Remove style attributes from HTML to reduce size
        private string RemoveHtmlStyleAttributes(string html)
        {
            // Remove only style attribute assignments (style="..." or style='...'), and &quot;
            html = Regex.Replace(html, @"\b[\w:-]*style[\w:-]*\s*=\s*("".*?""|'.*?'|[^\s>]+)", "");
            // The pattern above removes any attribute whose name contains style, such as
            // data-style, with its double-quoted, single-quoted or bare value, so a div with a
            // class and a style keeps only its class. It works on raw text, so matching text
            // outside tags goes as well, and this line deletes every &quot; entity, in text as
            // well as in attribute values.
            html = Regex.Replace(html, @"&quot;", "");

            logger.Debug((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"After RemoveHtmlStyleAttributes, size: {html.Length} characters");
            return html;
        }

        // STEP 3: HTML optimization - localize to target element area and truncate if needed
        private string OptimizeHtmlForAI(string html, string targetWord)
        {
            try
            {
                // Only optimize if HTML is larger than 50,000 chars
                if (html.Length <= 50000)
                {
                    // Markup of 50,000 characters or less is returned untouched; null input throws
                    // here and comes back as null through the catch.
                    return html;
                }

                logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"Optimizing HTML from {html.Length} characters");

                // If we have a target word, try to localize HTML around it
                if (!string.IsNullOrEmpty(targetWord) && html.Contains(targetWord, StringComparison.OrdinalIgnoreCase))
                {
                    // Find target element and take ~50k chars around it
                    int targetIndex = html.IndexOf(targetWord, StringComparison.OrdinalIgnoreCase);
                    // The window starts 16,666 characters before the first match. Example: html of
                    // 200,000 with the word at 100,000 gives start 83,334 and length 50,000; the
                    // word at 10,000 gives start 0; at 190,000 it gives start 173,334 and only
                    // 26,666 characters.
                    int startIndex = Math.Max(0, targetIndex - 16666); // ~50k/3 before
                    int length = Math.Min(50000, html.Length - startIndex);

                    string localizedHtml = html.Substring(startIndex, length);

                    // Try to make it well-formed by finding start tag
                    int lastTagStart = localizedHtml.LastIndexOf('<', Math.Min(200, localizedHtml.Length - 1));
                    // LastIndexOf searches backward from index 200, or from the end of a shorter
                    // window, so it finds the last opening bracket within the first 201
                    // characters, not the first; a hit at 0 or no hit leaves the window as it is.
                    if (lastTagStart > 0)
                    {
                        localizedHtml = localizedHtml.Substring(lastTagStart);
                    }

                    logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"HTML optimized to {localizedHtml.Length} characters (reduction: {((double)(html.Length - localizedHtml.Length) / html.Length * 100):F1}%)");
                    return localizedHtml;
                }

                // Fallback: simple truncation to 50k chars
                string truncatedHtml = html.Length > 50000 ? html.Substring(0, 50000) : html;
                // Reached when the word is empty or absent; the length test above already holds
                // here, so this always keeps the first 50,000 characters, which may end inside a
                // tag.
                logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"HTML truncated to {truncatedHtml.Length} characters (reduction: {((double)(html.Length - truncatedHtml.Length) / html.Length * 100):F1}%)");
                return truncatedHtml;
            }
            catch (Exception e)
            {
                logger.Error(e, (LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "Error optimizing HTML, using original");
                return html;
            }
        }

        // STEP 4: Screenshot optimization - compress screenshot for AI processing
        private string CompressScreenshotForAI(string screenshot)
        {
            try
            {
                // Anything under 50,000 characters, prefix included, is returned as it is; null
                // throws into the catch and comes back as null.
                if (screenshot.Length < 50000)
                {
                    return screenshot;
                }

                // A data URL prefix such as data:image/png;base64 is split off at the comma, and
                // only the segment after the first comma is decoded; input without a comma is
                // treated as bare base64.
                string base64Data = screenshot.Contains(",") ? screenshot.Split(',')[1] : screenshot;

                // Input over 50,000 characters in total but 50,000 or fewer after the prefix skips
                // resizing and is rebuilt unchanged below.
                if (base64Data.Length > 50000)
                {
                    logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"[OPTIMIZED] Compressing screenshot from {base64Data.Length} to {50000} chars for AI performance");

                    // The image is scaled down by the ratio of the lengths and saved again in its
                    // own format, so the AI gets the whole picture, only smaller.
                    using var image = new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(base64Data)));
                    // The square root spreads the ratio over both sides, so the pixel count
                    // shrinks by the ratio. Example: 200,000 characters give scale 0.5, so
                    // 1920x1080 becomes 960x540 with a quarter of the pixels; nothing checks the
                    // new encoded length against 50,000.
                    double scale = Math.Sqrt(50000.0 / base64Data.Length);
                    // The int casts truncate, and a side that truncates to 0 makes the Bitmap
                    // constructor throw, so the catch returns the original screenshot.
                    using var smaller = new System.Drawing.Bitmap(image, (int)(image.Width * scale), (int)(image.Height * scale));
                    using var output = new MemoryStream();
                    smaller.Save(output, image.RawFormat);
                    base64Data = Convert.ToBase64String(output.ToArray());
                }

                // Puts the first segment back as the prefix when the input had a comma.
                return screenshot.Contains(",") ? screenshot.Split(',')[0] + "," + base64Data : base64Data;
            }
            catch (Exception e)
            {
                logger.Error(e, (LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "Error compressing screenshot, using original");
                return screenshot;
            }
        }

        // STEP 5: Extract target word from instruction text
        private string ExtractTargetWordFromInstruction(string instructionText)
        {
            try
            {
                // Look for patterns in quotes first
                var quotedMatch = Regex.Match(instructionText, @"['""](.+?)['""]");
                // Either quote character is accepted on each side, so a single quote closed by a
                // double quote also matches, and the lazy group stops at the next quote. Example:
                // Click 'Save' then 'Exit' gives Save.
                if (quotedMatch.Success)
                {
                    string quotedWord = quotedMatch.Groups[1].Value.Trim();
                    logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"Found quoted target word: '{quotedWord}'");
                    return quotedWord;
                }

                // Look for single quotes
                var singleQuotedMatch = Regex.Match(instructionText, @"'([^']+)'");
                if (singleQuotedMatch.Success)
                {
                    string singleQuotedWord = singleQuotedMatch.Groups[1].Value.Trim();
                    logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"Found single-quoted target word: '{singleQuotedWord}'");
                    return singleQuotedWord;
                }

                // Look for common patterns with better extraction
                string[] patterns = {
                    @"click\s+(?:on\s+)?(?:the\s+)?(.+?)(?:\s+button|\s+link|\s+tab|\s+menu|\s*$)",
                    @"enter\s+(?:.*?\s+in\s+(?:the\s+)?)?(.+?)(?:\s+field|\s+box|\s+input|\s*$)",
                    @"select\s+(?:the\s+)?(.+?)(?:\s+option|\s+item|\s+from|\s*$)",
                    @"press\s+(?:the\s+)?(.+?)(?:\s+key|\s+button|\s*$)",
                    @"open\s+(?:the\s+)?(.+?)(?:\s+page|\s+dialog|\s*$)"
                };

                // Patterns are tried in order, ignoring case, and the first match anywhere in the
                // text wins; the lazy group stops at the first suffix word or at the end. Example:
                // Click on the Save button gives Save, and Enter 100 in the Amount field gives
                // Amount.
                foreach (string pattern in patterns)
                {
                    var match = Regex.Match(instructionText, pattern, RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        string extractedWord = match.Groups[1].Value.Trim();
                        logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"Found pattern-based target word: '{extractedWord}'");
                        return extractedWord;
                    }
                }

                // Improved fallback: prefer meaningful words, avoid filler words
                var words = instructionText.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                var skipWords = new HashSet<string> { "click", "on", "the", "a", "an", "enter", "select", "press", "open", "button", "link", "field", "tab" };

                // Filter out skip words and take 1-2 meaningful words from the end
                var meaningfulWords = words.Where(w => !skipWords.Contains(w.ToLower())).ToArray();

                if (meaningfulWords.Length > 0)
                {
                    // Takes the last two meaningful words, or the only one. Example: Go to Sales
                    // Orders matches no pattern, keeps all four words and returns Sales Orders.
                    string fallbackWord = meaningfulWords.Length > 1
                        ? string.Join(" ", meaningfulWords.Skip(Math.Max(0, meaningfulWords.Length - 2)))
                        : meaningfulWords[0];

                    logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, $"Found fallback target word: '{fallbackWord}'");
                    return fallbackWord.Trim();
                }

                logger.Info((LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "No target word could be extracted");
                // An instruction made only of skip words, or an empty one, gives an empty string;
                // a null instruction throws in Regex.Match and also yields an empty string through
                // the catch.
                return "";
            }
            catch (Exception e)
            {
                logger.Error(e, (LogCyvovelContext)INFRA_LOG_CYVOVEL_CONTEXT.AI, "Error extracting target word");
                return "";
            }
        }

        #endregion
    }
}
