/*
 * Builds the reduced HTML that is sent to an AI model to locate a page element. The web automation
 * integrator first returns page HTML in which elements matching a search word carry a cyvovel-word
 * attribute. FindAndWrapElements parses each document, strips head, style, script, comments and
 * minimized windows, and climbs from each marked element to an enclosing container, keeping only
 * the outermost containers. Their HTML is joined, cleaned of marker attributes and written into
 * the request's Query through its QueryFormat. The iframe-path variants number each container as
 * CONTEXT_n and map n to the frame path of the document that produced it. The retry variants first
 * ask the AI for replacement search terms.
 */
using HtmlAgilityPack;
using CyvovelAI.Interfaces;
using System.Text;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using Cyvovel.Infra.Log;
using LogCyvovelContext = Cyvovel.Infra.Log.LogCyvovelContext;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionAIPlayer : InstructionAIPlayer
    {
        /// <summary>
        /// Mutates the request: it strips the table prefix from Word and sets Query. It returns the
        /// joined container HTML, or the value GetHtmlsByWord leaves unassigned when no container
        /// is found.
        /// </summary>
        public string SetMinimizedHtmlForAi(AiDomBasedRequest aiDomBasedRequest, string containerTag,
            IWebAutomationIntegrator webAutomationIntegrator, bool focusOnWindow = true)
        {
            try
            {
                bool isTable = false;
                // A Word such as 'isTable. field:Price' switches container search to table mode
                // and leaves 'Price' as the word to mark. Replace removes every occurrence of the
                // prefix, not only the leading one.
                if (aiDomBasedRequest.Word.StartsWith("isTable. field:"))
                {
                    logger.Info(LogCyvovelContext.AI, "AI: Action is in a table.");
                    isTable = true;
                    aiDomBasedRequest.Word = aiDomBasedRequest.Word.Replace("isTable. field:", "");
                }

                bool isTypingInsideInput = false;
                // && binds tighter than ||, so this is true when ActionType starts with 'enter
                // value' or, independently, when UserPrompt starts with 'enter ', both compared
                // lowercased. A null UserPrompt throws here and ends in the Invalid DOM exception.
                if (!string.IsNullOrEmpty(aiDomBasedRequest.ActionType) && aiDomBasedRequest.ActionType.ToLower().StartsWith("enter value") || aiDomBasedRequest.UserPrompt.ToLower().StartsWith("enter "))
                {
                    isTypingInsideInput = true;
                }
                // Unlike the flag above, this one ignores the prompt and depends only on
                // ActionType.
                bool shouldThereBeAnInputInContainer = !string.IsNullOrEmpty(aiDomBasedRequest.ActionType) && aiDomBasedRequest.ActionType.ToLower().StartsWith("enter value");

                List<string> htmls = new List<string>();
                // The integrator appends the marked page HTML to htmls. Later steps look for
                // elements that carry the cyvovel-word attribute in that HTML.
                webAutomationIntegrator.GetHtmlsWithMarkWords(aiDomBasedRequest.Word, isTypingInsideInput, htmls, shouldThereBeAnInputInContainer);
                if (isTypingInsideInput)
                {
                    logger.Info(LogCyvovelContext.AI, "AI: Action is in an input.");
                }
                // The third argument fills GetHtmlsByWord's isTypingInsideInput parameter and the
                // fourth is always false. So only an 'enter value' ActionType turns on the input
                // filter in FindAndWrapElements, and a prompt that merely starts with 'enter '
                // affects only the integrator call.
                var htmlWithWords = GetHtmlsByWord(htmls, isTable,
                    shouldThereBeAnInputInContainer, false,
                    containerTag);
                // {0} receives the HTML and {1} the prompt. A null HTML argument formats as an
                // empty string, and a format that uses any higher index throws FormatException,
                // which the catch below turns into Invalid DOM.
                aiDomBasedRequest.Query = string.Format(aiDomBasedRequest.QueryFormat, htmlWithWords.htmlsAsString, aiDomBasedRequest.UserPrompt);
                return htmlWithWords.htmlsAsString;
            }
            catch (Exception e)
            {
                // Every failure, from parsing to formatting, is replaced by a plain 'Invalid DOM'
                // exception with no inner exception, so callers see the same message whatever went
                // wrong.
                logger.Error(LogCyvovelContext.AI, "Invalid DOM");
                throw new Exception("Invalid DOM");
            }
        }

        /// <summary>
        /// Enhanced version of SetMinimizedHtmlForAi that returns iframe path information along with HTML
        /// </summary>
        /// <param name="aiDomBasedRequest">AI request with search word and prompt</param>
        /// <param name="webAutomationIntegrator">Web automation integrator for page operations</param>
        /// <param name="focusOnWindow">Whether to focus on browser window</param>
        /// <returns>Tuple containing HTML string and iframe path mapping</returns>
        public (string htmlAsString, Dictionary<int, List<DomData>> iframePathMapping) SetMinimizedHtmlForAiWithIframePath(
            AiDomBasedRequest aiDomBasedRequest, 
            IWebAutomationIntegrator webAutomationIntegrator, 
            bool focusOnWindow = true)
        {
            try
            {
               logger.Info(LogCyvovelContext.AI, $"[IframePath] SetMinimizedHtmlForAiWithIframePath: word='{aiDomBasedRequest.Word}', userPrompt='{aiDomBasedRequest.UserPrompt}'");

                bool isTable = false;
                // Same prefix handling as SetMinimizedHtmlForAi, without the log line.
                if (aiDomBasedRequest.Word.StartsWith("isTable. field:"))
                {
                    isTable = true;
                    aiDomBasedRequest.Word = aiDomBasedRequest.Word.Replace("isTable. field:", "");
                }

                bool isTypingInsideInput = false;
                // Same flag logic as in SetMinimizedHtmlForAi, including the && before ||
                // grouping.
                if (!string.IsNullOrEmpty(aiDomBasedRequest.ActionType) && aiDomBasedRequest.ActionType.ToLower().StartsWith("enter value") || aiDomBasedRequest.UserPrompt.ToLower().StartsWith("enter "))
                {
                    isTypingInsideInput = true;
                }
                bool shouldThereBeAnInputInContainer = !string.IsNullOrEmpty(aiDomBasedRequest.ActionType) && aiDomBasedRequest.ActionType.ToLower().StartsWith("enter value");

                // Use the enhanced iframe path method that returns path information
                List<(string html, List<DomData> iframePath)> htmlAndIframePaths = new List<(string html, List<DomData> iframePath)>();
                // Each entry pairs one document's HTML with the DomData path of the frame it came
                // from. The list order is the source order that the mapping below relies on.
                webAutomationIntegrator.GetHtmlsWithMarkWordsAndIframePath(aiDomBasedRequest.Word, isTypingInsideInput, htmlAndIframePaths, shouldThereBeAnInputInContainer);
                
                // With no documents the method returns before setting Query, so the request keeps
                // whatever Query it had.
                if (htmlAndIframePaths.Count == 0)
                {
                    return (null, null);
                }

                // Extract HTML strings for existing processing
                List<string> htmls = htmlAndIframePaths.Select(r => r.html).ToList();
                
                // As in the first method, shouldThereBeAnInputInContainer goes in the
                // isTypingInsideInput position. The null containerTag selects the default
                // container tag set.
                var htmlWithWords = GetHtmlsByWord(htmls, isTable, shouldThereBeAnInputInContainer, false, null);

                // Create iframe path dictionary mapping context indices to iframe paths
                Dictionary<int, List<DomData>> iframePathMapping = new Dictionary<int, List<DomData>>();

                // Map iframe paths to context indices
                if (htmlWithWords.htmlsArray != null && htmlWithWords.htmlsArray.Length > 0)
                {
                    // Create context array with proper indexing
                    string[] contextArray = new string[htmlWithWords.htmlsArray.Length];
                    
                    // Instead of relying on content matching (which can fail due to HTML cleaning), contexts are
                    // mapped by position, since HTML extraction keeps the same order as iframe path collection
                    if (htmlAndIframePaths.Count == 1)
                    {
                        // Single HTML source case: all contexts map to the same iframe path(s)
                        for (int contextIndex = 0; contextIndex < htmlWithWords.htmlsArray.Length; contextIndex++)
                        {
                            // With one document every context comes from it, so all indices share
                            // its path.
                            iframePathMapping[contextIndex] = htmlAndIframePaths[0].iframePath;
                            contextArray[contextIndex] = $"CONTEXT_{contextIndex}: {htmlWithWords.htmlsArray[contextIndex]}";
                        }
                    }
                    else
                    {
                        // Multiple HTML sources case: Map extracted HTML contexts to the iframe paths of their sources
                        
                        // Each context gets the source whose document produced it, found by
                        // counting the containers of each source in order. This relies on
                        // FindAndWrapElements keeping the order of the sources.
                        int[] contextSources = GetContextSourceIndices(htmls, isTable, shouldThereBeAnInputInContainer, false);
                        // contextSources was counted with the same flags as the GetHtmlsByWord
                        // call above, and the positions only line up because the flags match.
                        for (int contextIndex = 0; contextIndex < htmlWithWords.htmlsArray.Length; contextIndex++)
                        {
                            bool iframePathFound = false;
                            
                            // Take the source that produced this context
                            if (contextIndex < contextSources.Length)
                            {
                                // Example: with contextSources [0, 0, 2], context 2 takes the
                                // iframe path of htmlAndIframePaths[2].
                                iframePathMapping[contextIndex] = htmlAndIframePaths[contextSources[contextIndex]].iframePath;
                                iframePathFound = true;
                            }
                            
                            // If still no path found, default to empty list (main frame)
                            if (!iframePathFound)
                            {
                                // A context with no known source is treated as being in the
                                // main frame.
                                iframePathMapping[contextIndex] = new List<DomData>(); // Empty list = main frame
                            }
                            
                            contextArray[contextIndex] = $"CONTEXT_{contextIndex}: {htmlWithWords.htmlsArray[contextIndex]}";
                        }
                    }
                    
                    // Build the enhanced HTML string with context information
                    string content = BuildFormattedString(contextArray);
                    // The array entries come straight from FindAndWrapElements and still carry
                    // aiwrapper and the other markers, because GetHtmlsByWord stripped only its
                    // joined string. So they are removed again here.
                    content = RemoveCyvovelAttributes(content);
                    // Replaces the string GetHtmlsByWord built from the contexts without CONTEXT_n
                    // prefixes.
                    htmlWithWords.htmlsAsString = content;
                }

                // Also reached when no container was found. Then the mapping stays empty and the
                // HTML is the value GetHtmlsByWord left unassigned, unlike the (null, null)
                // returned above for an empty document list.
                aiDomBasedRequest.Query = string.Format(aiDomBasedRequest.QueryFormat, htmlWithWords.htmlsAsString, aiDomBasedRequest.UserPrompt);
                
                return (htmlWithWords.htmlsAsString, iframePathMapping);
            }
            catch (Exception e)
            {
                // Same blanket conversion to 'Invalid DOM' as in SetMinimizedHtmlForAi.
                logger.Error(LogCyvovelContext.AI, "Invalid DOM");
                throw new Exception("Invalid DOM");
            }
        }

        /// <summary>
        /// Enhanced retry method that returns iframe path information along with HTML
        /// </summary>
        /// <param name="userPrompt">User's original prompt for context</param>
        /// <param name="requestForJavascript">AI request for retry processing</param>
        /// <param name="webAutomationIntegrator">Web automation integrator for page operations</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Tuple containing enhanced HTML string and iframe path mapping, or null if retry fails</returns>
        private async Task<(string htmlAsString, Dictionary<int, List<DomData>> iframePathMapping)> RetryHtmlSearchWithMultipleTermsWithIframePath(string userPrompt, AiDomBasedRequest requestForJavascript,
            IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
        {
            try
            {
                // Create a prompt to ask AI for different search terms
                var messages = new List<AiMessageContent> { AiMessageContent.Text(userPrompt) };
                // Sends the prompt text unchanged under the
                // SemanticRetryToGetDifferentWordsToSearchHtmlFor request type, with the request's
                // FeatureName and a 'backend-initiated' tag. The reply is read as one search term
                // per line.
                var response = await aiPromptService.AskWithPromptAsync(AiRequestType.SemanticRetryToGetDifferentWordsToSearchHtmlFor, messages, requestForJavascript.FeatureName, token, new List<string> { "backend-initiated" });

                // An empty reply, any error code, or a reply containing 'not found' in any letter
                // case ends the retry with (null, null) and leaves Query untouched.
                if (string.IsNullOrEmpty(response.Response) || response.ErrorCode != AiErrorCode.None || response.Response.ToLower().Contains("not found"))
                {
                    return (null, null);
                }

                // Parse multiple search terms from response which should only be one per line 
                var searchTerms = response.Response.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim())
                    .Where(t => !string.IsNullOrEmpty(t))
                    .ToList();

                if (searchTerms.Count == 0)
                {
                    return (null, null);
                }

                logger.Info(LogCyvovelContext.AI, $"AI: Retrying HTML search with {searchTerms.Count} terms: {string.Join(", ", searchTerms)}");

                // Collect HTMLs and iframe paths using multiple search terms
                List<(string html, List<DomData> iframePath)> allHtmlResults = new List<(string html, List<DomData> iframePath)>();
                foreach (var searchTerm in searchTerms)
                {
                    // Each call appends what it finds for that term to the same list, so the
                    // sources are grouped by term in the order the AI listed them. Table and input
                    // modes are off for retries.
                    webAutomationIntegrator.GetHtmlsWithMarkWordsAndIframePath(searchTerm, false, allHtmlResults, false);
                }

                if (allHtmlResults.Count > 0)
                {
                    // Extract HTML strings for processing
                    var htmls = allHtmlResults.Select(r => r.html).ToList();
                    // All mode flags are false and containerTag is null, so the default container
                    // tags apply and no input filter is used.
                    var htmlWithWords = GetHtmlsByWord(htmls, false, false, false, null);
                    
                    // Contexts are paired with the source that produced them, the same way as in
                    // SetMinimizedHtmlForAiWithIframePath.
                    if (!string.IsNullOrEmpty(htmlWithWords.htmlsAsString) && htmlWithWords.htmlsArray != null && htmlWithWords.htmlsArray.Length > 0)
                    {
                        // Create iframe path mapping
                        var iframePathMapping = new Dictionary<int, List<DomData>>();
                        // Counted with the same false flags as the GetHtmlsByWord call, which
                        // keeps the indices aligned with htmlsArray.
                        int[] contextSources = GetContextSourceIndices(htmls, false, false, false);
                        
                        var contextArray = new string[htmlWithWords.htmlsArray.Length];
                        for (int contextIndex = 0; contextIndex < htmlWithWords.htmlsArray.Length; contextIndex++)
                        {
                            // Take the source that produced this context
                            bool iframePathFound = false;
                            if (contextIndex < contextSources.Length)
                            {
                                iframePathMapping[contextIndex] = allHtmlResults[contextSources[contextIndex]].iframePath;
                                iframePathFound = true;
                            }
                            
                            // If still no path found, default to empty list (main frame)
                            if (!iframePathFound)
                            {
                                iframePathMapping[contextIndex] = new List<DomData>(); // Empty list = main frame
                            }
                            
                            contextArray[contextIndex] = $"CONTEXT_{contextIndex}: {htmlWithWords.htmlsArray[contextIndex]}";
                        }
                        
                        var content = BuildFormattedString(contextArray);
                        // Strips markers from the CONTEXT_n entries, as in
                        // SetMinimizedHtmlForAiWithIframePath.
                        content = RemoveCyvovelAttributes(content);
                        htmlWithWords.htmlsAsString = content;
                        
                        // Query is set only on this success path; every other exit leaves it
                        // unchanged.
                        requestForJavascript.Query = string.Format(requestForJavascript.QueryFormat, htmlWithWords.htmlsAsString, requestForJavascript.UserPrompt);
                        return (htmlWithWords.htmlsAsString, iframePathMapping);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the Set methods, failures here are logged as a warning and turned into
                // (null, null). An OperationCanceledException is caught here as well.
                logger.Warn(ex, LogCyvovelContext.AI, "AI: Error during retry HTML search with multiple terms");
            }
            // Also reached when no HTML or no container was found.
            return (null, null);
        }

        /// <summary>
        /// Same flow as RetryHtmlSearchWithMultipleTermsWithIframePath, but without frame paths or
        /// CONTEXT_n numbering. It returns the joined container HTML, or null on an AI refusal, an
        /// empty result or an exception, and sets Query only on success.
        /// </summary>
        private async Task<string> RetryHtmlSearchWithMultipleTerms(string userPrompt, AiDomBasedRequest requestForJavascript,
            IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
        {
            try
            {
                // Create a prompt to ask AI for different search terms
                var messages = new List<AiMessageContent> { AiMessageContent.Text(userPrompt) };
                var response = await aiPromptService.AskWithPromptAsync(AiRequestType.SemanticRetryToGetDifferentWordsToSearchHtmlFor, messages, requestForJavascript.FeatureName, token, new List<string> { "backend-initiated" });

                if (string.IsNullOrEmpty(response.Response) || response.ErrorCode != AiErrorCode.None || response.Response.ToLower().Contains("not found"))
                {
                    return null;
                }

                // Parse multiple search terms from response which should only be one per line 
                var searchTerms = response.Response.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim())
                    .Where(t => !string.IsNullOrEmpty(t))
                    .ToList();

                if (searchTerms.Count == 0)
                {
                    return null;
                }

                logger.Info(LogCyvovelContext.AI, $"AI: Retrying HTML search with {searchTerms.Count} terms: {string.Join(", ", searchTerms)}");

                // Collect HTMLs using multiple search terms
                List<string> allHtmlResults = new List<string>();
                foreach (var searchTerm in searchTerms)
                {
                    // Every term appends to the same list, in the order the AI listed the terms.
                    webAutomationIntegrator.GetHtmlsWithMarkWords(searchTerm, false, allHtmlResults, false);
                }

                if (allHtmlResults.Count > 0)
                {
                    var htmlWithWords = GetHtmlsByWord(allHtmlResults, false, false, false, null);
                    // Only the joined string is checked. It is returned as GetHtmlsByWord built
                    // it, with markers already stripped.
                    if (!string.IsNullOrEmpty(htmlWithWords.htmlsAsString))
                    {
                        requestForJavascript.Query = string.Format(requestForJavascript.QueryFormat, htmlWithWords.htmlsAsString, requestForJavascript.UserPrompt);
                        return htmlWithWords.htmlsAsString;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.AI, "AI: Error during retry HTML search with multiple terms");
            }
            return null;
        }
        /// <summary>
        /// Looks for a scrollable region around the first marked element and returns only its
        /// scroll elements. If no document yields one, it falls back to the normal container
        /// extraction over all documents.
        /// </summary>
        public string GetHtmlsByWordForScroll(List<string> doms)
        {
            foreach (var html in doms)
            {
                var htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);
                // Head, style, script and comments are removed so their content is neither
                // searched for scroll markers nor returned.
                htmlDocument.DocumentNode.SelectSingleNode("//head")?.Remove();

                // Remove unnecessary elements
                foreach (var styleNode in htmlDocument.DocumentNode.SelectNodes("//style") ?? Enumerable.Empty<HtmlNode>())
                    styleNode.Remove();

                foreach (var scriptNode in htmlDocument.DocumentNode.SelectNodes("//script") ?? Enumerable.Empty<HtmlNode>())
                    scriptNode.Remove();

                foreach (var comment in htmlDocument.DocumentNode.SelectNodes("//comment()") ?? Enumerable.Empty<HtmlNode>())
                    comment.Remove();

                var elements = htmlDocument.DocumentNode.SelectNodes("//*[@cyvovel-word]")?.ToList();
                if (elements != null && elements.Count>0)
                {
                    // Iterate through all found elements
                    foreach (var element in elements)
                    {
                        HtmlNode currentNode = element;
                        HtmlNode bestMatch = null;
                        // Find a potential wrapping element
                        var containerTags = new HashSet<string> { "container", "dialog", "frame", "table", "tr", "button", "form" };

                        // Climbs up to, but not including, body or html. A node whose parent is
                        // the document node also stops the climb.
                        while (currentNode.ParentNode != null &&
                               currentNode.ParentNode.NodeType != HtmlNodeType.Document &&
                               currentNode.ParentNode.Name.ToLower() != "html" &&
                               currentNode.ParentNode.Name.ToLower() != "body")
                        {
                            currentNode = currentNode.ParentNode; // Move to the parent node
                            // A node counts as scrollable when any descendant has 'scroll' in its
                            // id, 'scrollbar' in its class, or role='scrollbar'. XPath contains()
                            // is case-sensitive, so 'Scroll' in an id does not count.
                            var isScroll = currentNode.SelectNodes("descendant::*[contains(@id,'scroll') or contains(@class,'scrollbar') or @role='scrollbar']")?.Count > 0;
                            // bestMatch is overwritten at each qualifying level, so the outermost
                            // qualifying ancestor wins. The size check runs after this test, so
                            // the first ancestor over 200,000 characters can still become
                            // bestMatch before the climb stops.
                            if (isScroll && HasWrappingAttributes(currentNode, containerTags, false))
                                bestMatch = currentNode; // Save the potential match

                            // Stop if the HTML size exceeds a specific limit
                            if (currentNode.OuterHtml.Length > 200000)
                                break;
                        }

                        // Only the first element that yields a scrollable ancestor is used,
                        // because the method returns from inside both loops.
                        if (bestMatch != null)
                        {
                            // scrollBar is not null here, because bestMatch passed the same
                            // descendant query when it was chosen.
                            var scrollBar = bestMatch.SelectNodes("descendant::*[contains(@id,'scroll') or contains(@class,'scrollbar') or @role='scrollbar']");

                            var sb = new StringBuilder();
                            HashSet<HtmlNode> seenNodes = new HashSet<HtmlNode>();

                            foreach (var node in scrollBar)
                            {
                                var reversedNode = node;
                                // Climbs from each scroll node while its parent's id contains
                                // 'scroll', stopping at bestMatch or at a parent already
                                // collected. Only the id is checked while climbing, so a parent
                                // whose class alone mentions scrollbar stops the climb.
                                while (reversedNode.ParentNode != null && reversedNode.ParentNode != bestMatch && !seenNodes.Contains(reversedNode.ParentNode))
                                {
                                    var idValue = reversedNode.ParentNode.GetAttributeValue("id", "");
                                    if (!idValue.Contains("scroll"))
                                    {
                                        break;
                                    }
                                    reversedNode = reversedNode.ParentNode;
                                }

                                // Ensure the node was not already added
                                if (!seenNodes.Contains(reversedNode))
                                {
                                    seenNodes.Add(reversedNode);
                                    sb.AppendLine(reversedNode.OuterHtml);
                                }
                            }

                            // The returned text holds one OuterHtml per line, with marker
                            // attributes removed.
                            return RemoveCyvovelAttributes(sb.ToString());

                        }
                    }
                }
            }

            // Fallback when no document has a scrollable ancestor: default container extraction
            // with table and input modes off.
            var htmlWithWords = GetHtmlsByWord(doms, false, false, false, null);
            return htmlWithWords.htmlsAsString;
        }

        /// <summary>
        /// Returns the containers both as the raw array, which still carries marker attributes, and
        /// as one joined string with markers removed. When no container is found, neither field is
        /// assigned.
        /// </summary>
        private WordAndHtmls GetHtmlsByWord(List<string> doms, 
            bool isTable, 
            bool isTypingInsideInput, 
            bool shouldThereBeAnInputInContainer, 
            string containerTag)
        {
            var htmlWithWords = new WordAndHtmls();
            var findElementsHtml = FindAndWrapElements(doms, 
                isTable, 
                isTypingInsideInput, 
                shouldThereBeAnInputInContainer, 
                containerTag);
            if (findElementsHtml.Length > 0)
            {
                var content = BuildFormattedString(findElementsHtml);
                content = RemoveCyvovelAttributes(content);

                htmlWithWords.htmlsAsString = content;
                htmlWithWords.htmlsArray = findElementsHtml;
            }

            return htmlWithWords;
        }

        /// <summary>
        /// Plain text replacement of the exact double-quoted forms of the three marker attributes.
        /// The space before each is kept, so '&lt;div aiwrapper="true"&gt;' becomes '&lt;div &gt;',
        /// and a single-quoted or differently valued form is left as it is.
        /// </summary>
        private string RemoveCyvovelAttributes(string htmlStr)
        {

            htmlStr = htmlStr.Replace("cyvovel-word=\"true\"", "");
            
            htmlStr = htmlStr.Replace("aiwrapper=\"true\"", "");
            htmlStr = htmlStr.Replace("panayaattribute=\"highlight\"", "");
            return htmlStr;
        }

        /// <summary>
        /// Maps each context position to the document that produced it. It re-runs
        /// FindAndWrapElements on each document alone and repeats that document's index once per
        /// container found. Example: documents yielding 2, 0 and 3 containers give [0, 0, 2, 2, 2],
        /// so context 3 came from document 2. This matches the combined run because
        /// FindAndWrapElements parses each document separately and appends its results in list
        /// order.
        /// </summary>
        private int[] GetContextSourceIndices(List<string> htmls, bool isTable, bool isTypingInsideInput, bool shouldThereBeAnInputInContainer)
        {
            var sourceIndices = new List<int>();
            for (int sourceIndex = 0; sourceIndex < htmls.Count; sourceIndex++)
            {
                int count = FindAndWrapElements(new List<string> { htmls[sourceIndex] }, isTable, isTypingInsideInput, shouldThereBeAnInputInContainer, null).Length;
                sourceIndices.AddRange(Enumerable.Repeat(sourceIndex, count));
            }
            return sourceIndices.ToArray();
        }

        /// <summary>
        /// Ensures the log folder exists and deletes every file directly inside it. Subfolders and
        /// their files are left in place.
        /// </summary>
        private void clearAILastInstructionLog()
        {
            if (!Directory.Exists(logFolderPath))
            {
                Directory.CreateDirectory(logFolderPath);
            }

            var files = Directory.GetFiles(logFolderPath);
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }
        private string[] FindAndWrapElements(List<string> htmls,
            bool isTable,
            bool isTypingInsideInput,
            bool shouldThereBeAnInputInContainer,
            string containerTag,
            string cyvovelEventName = "@cyvovel-word")
        {
            // The containers of each document are appended to results, in document order.
            // Documents without marked elements add nothing.
            var results = new string[] { };
            foreach (var html in htmls)
            {
                var htmlDocument = new HtmlAgilityPack.HtmlDocument();
                htmlDocument.LoadHtml(html);
                var headNode = htmlDocument.DocumentNode.SelectSingleNode("//head");
                // Head, style, script and comments are removed so they are neither searched nor
                // copied into the containers' HTML.
                headNode?.Remove();
                var styleNodes = htmlDocument.DocumentNode.SelectNodes("//style");
                if (styleNodes != null)
                {
                    foreach (var node in styleNodes)
                    {
                        node.Remove();
                    }
                }

                var scriptNodes = htmlDocument.DocumentNode.SelectNodes("//script");
                if (scriptNodes != null)
                {
                    foreach (var node in scriptNodes)
                    {
                        node.Remove();
                    }
                }

                var commentNodes = htmlDocument.DocumentNode.SelectNodes("//comment()");
                if (commentNodes != null)
                {
                    foreach (var node in commentNodes)
                    {
                        node.Remove();
                    }
                }

                var xpathQuery = @"//*[contains(@class,'windowViewMode-minimized')]";
                // Nodes whose class contains windowViewMode-minimized are dropped with their whole
                // subtree, so marked elements inside them are never found.
                var minimizedNodes = htmlDocument.DocumentNode.SelectNodes(xpathQuery)?.ToList();

                if (minimizedNodes != null)
                {
                    foreach (var node in minimizedNodes)
                    {
                        node.Remove();
                    }
                }

                // Find all elements with the cyvovel-word attribute
                xpathQuery = $"//*[{cyvovelEventName}]";
                var elements = htmlDocument.DocumentNode.SelectNodes(xpathQuery)?.ToList();
                // Keyed on the node objects, so two marked elements that resolve to the same
                // container add it only once.
                var allHtmlContainers = new HashSet<HtmlNode>();

                if (elements != null && elements.Count > 0)
                {
                    // Iterate through all found elements
                    foreach (var element in elements)
                    {
                        HtmlNode matchingContainer;
                        if (!isTable)
                        {
                            // A caller-supplied containerTag replaces the default set. A null tag,
                            // or one starting with 'not found' in any letter case, counts as no
                            // tag.
                            var containerTags = containerTag != null && !containerTag.ToLowerInvariant().StartsWith("not found")
                                ? new HashSet<string>() { containerTag }
                                : new HashSet<string> { "container", "dialog", "frame", "table", "tr", "button", "form" };

                            matchingContainer = FindClosestWrappingElement(element, containerTags, shouldThereBeAnInputInContainer);
                        }
                        else
                        {
                            // In table mode the table search comes first, then the closest 'table'
                            // wrapper; containerTag is not used here.
                            matchingContainer = FindTableContainer(element);
                            if (matchingContainer == null)
                            {
                                var containerTags = new HashSet<string> { "table" };
                                matchingContainer = FindClosestWrappingElement(element, containerTags, shouldThereBeAnInputInContainer);
                            }

                            // Clean the table context before using it
                            if (matchingContainer != null)
                            {
                                // CleanTableContext and the row trimming change the shared parsed
                                // document, so containers found for later marked elements see the
                                // reduced table.
                                CleanTableContext(matchingContainer);

                                // limit the number of rows to 10
                                var trElements = matchingContainer.SelectNodes(".//tr");
                                if (trElements != null && trElements.Count > 10)
                                {
                                    // Keeps the first ten tr descendants in document order, nested
                                    // tables included, and removes the rest from the end. For
                                    // example, a 25-row table keeps rows 0 to 9 and loses 15.
                                    for (int i = trElements.Count - 1; i >= 10; i--)
                                    {
                                        trElements[i].Remove();
                                    }
                                }
                            }

                            // One level up is taken unless the parent is body or html. If the
                            // parent is the document node itself, that node is rejected by the
                            // NodeType check below.
                            if (matchingContainer != null && matchingContainer.ParentNode != null && matchingContainer.ParentNode.Name != "body" && matchingContainer.ParentNode.Name != "html") // The parent element can give better context - tested on wordpress.com
                            {
                                logger.Info("For table instruction, returning parent element of table: " + matchingContainer.ParentNode.Name);
                                matchingContainer = matchingContainer.ParentNode;
                            }
                        }
                        // A container is kept only when it exists, is not the document node, has
                        // at most 100,000 characters of OuterHtml and is not already collected.
                        // The aiwrapper attribute marks it for the nesting pass below.
                        if (matchingContainer != null && matchingContainer.NodeType != HtmlNodeType.Document && matchingContainer.OuterHtml.Length <= 100000 && !allHtmlContainers.Contains(matchingContainer))
                        {
                            matchingContainer.SetAttributeValue("aiwrapper", "true");
                            allHtmlContainers.Add(matchingContainer);
                        }
                    }

                    if (allHtmlContainers.Count > 0)
                    {
                        // remove aiwrapper value from elements nested inside another wrapped element
                        var aiwrapperElements = htmlDocument.DocumentNode.SelectNodes("//*[@aiwrapper]")?.ToList();
                        if (aiwrapperElements != null)
                        {
                            for (int i = aiwrapperElements.Count - 1; i >= 0; i--)
                            {
                                var node = aiwrapperElements[i];
                                // HtmlAgilityPack matches attribute names without regard to case,
                                // so AiWrapper here reads and removes the aiwrapper attribute set
                                // above. Only the outermost containers keep the marker; for
                                // example, a form wrapped inside a wrapped dialog is covered by
                                // the dialog's HTML.
                                if (node.Ancestors().Any(ancestor => ancestor.GetAttributeValue("AiWrapper", "false") == "true"))
                                {
                                    node.Attributes.Remove("AiWrapper");
                                }
                            }

                            // Get only the remaining elements with AiWrapper true
                            aiwrapperElements = htmlDocument.DocumentNode.SelectNodes("//*[@aiwrapper=\'true\']")?.ToList() ?? new List<HtmlNode>();

                            if (!isTypingInsideInput)
                            {
                                // Containers are added in document order, and the
                                // 100,000-character limit is checked again on the current HTML.
                                results = results.Concat(from e in aiwrapperElements where e.OuterHtml.Length <= 100000 select e.OuterHtml).ToArray();
                            }
                            else
                            {
                                // In input mode only containers whose HTML contains the text
                                // '<input' are kept. When none do, all containers are kept, so
                                // input mode never empties a non-empty result.
                                var wrappedElements = aiwrapperElements.Where(e => e.OuterHtml.Length <= 100000).ToArray();
                                var inputResults = (from e in wrappedElements where e.OuterHtml.Contains("<input") select e.OuterHtml).ToArray();
                                if (inputResults.Length == 0)
                                {
                                    logger.Info(LogCyvovelContext.AI, "AI: No candidate HTML contains an input; falling back to all candidates.");
                                    inputResults = wrappedElements.Select(e => e.OuterHtml).ToArray();
                                }
                                results = results.Concat(inputResults).ToArray();
                            }

                            // The output strings were already taken, so they still contain
                            // aiwrapper. RemoveCyvovelAttributes strips it later.
                            aiwrapperElements.ForEach(node => node.Attributes.Remove("AiWrapper"));
                        }
                    }
                    else
                    {
                        // This branch runs only when no container was wrapped, so nothing is
                        // added to results here.
                        results = results.Concat(from e in allHtmlContainers select e.OuterHtml).ToArray();
                        if (allHtmlContainers.Count > 0)
                        {
                            allHtmlContainers.First().Attributes.Remove("AiWrapper");
                        }
                    }

                }
                else
                {
                    // Logged once for each document that has no marked elements.
                    logger.Info(LogCyvovelContext.AI, $@"AI: Did not find any elments containing the word in the Dom.");
                }
            }

            // An empty array when no document produced a container; GetHtmlsByWord then leaves its
            // result unassigned.
            return results;
        }
    }
}
