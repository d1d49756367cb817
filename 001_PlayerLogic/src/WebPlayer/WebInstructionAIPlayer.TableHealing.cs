/*
 * Asks an AI service for an xpath to a table cell that could not be found, and turns the answer
 * into new selectors. HealTableCellNotFound first checks AI access and the recorded row data. It
 * substitutes variable values into the instruction text and serializes the enabled header/value
 * pairs to JSON. It then cuts the table's HTML out of the current DOM, strips style attributes and
 * shrinks oversized tables with a screenshot-based AI call, then sends the instruction, HTML, row
 * values and screenshot in a second AI call. The parsed TableHealingAiResponse yields a cell
 * xpath, optionally extended with an inner-element xpath, and the remaining classes are plain data
 * shapes for AI responses and preprocessing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyvovel.Infra.Log;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.WebSelectors;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using PlayerLogic.Interfaces.WebPlayer;
using Match = System.Text.RegularExpressions.Match;
using MatchCollection = System.Text.RegularExpressions.MatchCollection;
using Regex = System.Text.RegularExpressions.Regex;
using RuleObject = WebRecorder.Common.Context.RuleObject;
using SelectorType = TelraVan.Player.PlayableScript.SelectorType;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using HtmlAgilityPack;
using NLog;
using OpenQA.Selenium;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionAIPlayer : InstructionAIPlayer
    {
        /// <summary>
        /// On any failure the first and third tuple elements are null and message holds the reason;
        /// on success message is null, the first element holds the two healed selectors and the
        /// third holds the cell-only selectors for a preliminary click, which stays empty unless an
        /// inner-element xpath is used with ShouldClickOnCell.
        /// </summary>
        public async Task<(List<WebSelector> toHealSelectors, string message, List<WebSelector> newSelectors)> HealTableCellNotFound(
            PlayableScriptWebInstruction webInstruction,
            string screenshot,
            IWebAutomationIntegrator webAutomationIntegrator,
            CancellationToken token)
        {
            string plainInstructionText = "";
            string currentTableHtml = "";
            string rowValuesJson = "";
            // Starts empty and is set to whichever selector or table xpath located the table, so
            // it can later prefix the healed xpath into an absolute form.
            string usedSelector = string.Empty;

            try
            {
                if (!_userAiAccessLevel.HasFullAccess)
                {
                    logger.Warn(LogCyvovelContext.AI, "AI table healing disabled: no AI access");
                    return (null, "AI capabilities are disabled", null);
                }

                // TableData is dereferenced later without null checks, so both it and a non-empty
                // TableRowData are required up front.
                if (webInstruction.TableData == null || webInstruction.TableRowData == null || !webInstruction.TableRowData.Any())
                {
                    logger.Warn(LogCyvovelContext.AI, "AI table healing disabled: no table data available");
                    return (null, "No table data available for healing", null);
                }

                logger.Info(LogCyvovelContext.AI, "Starting AI table healing for cell not found error");

                // Each "{Name}" placeholder is replaced by the lowercased value, e.g. "Select
                // {Customer}" with Customer = "Smith" becomes "Select smith"; a failing
                // replacement is logged and skipped so the other variables are still applied.
                plainInstructionText = webInstruction.DisplayText;
                foreach (var variable in webInstruction.Variables)
                {
                    try
                    {
                        if (variable.Value != null)
                        {
                            plainInstructionText = plainInstructionText.Replace("{" + variable.Name + "}", variable.Value.ToLower());
                        }
                    }
                    catch (Exception ex) {
                        logger.Error(ex, LogCyvovelContext.AI, "failed to replace label");
                    }
                }

                // Gather row values from TableRowData
                var rowValues = webInstruction.TableRowData
                    .Where(c => !string.IsNullOrEmpty(c.Header) && !string.IsNullOrEmpty(c.Value) && c.IsEnabled)
                    .ToDictionary(c => c.Header, c => c.Value);

                // Only enabled cells with both a header and a value count; two such cells with the
                // same header make ToDictionary throw, which the outer catch reports as an
                // "Internal error" message.
                if (!rowValues.Any())
                {
                    logger.Warn(LogCyvovelContext.AI, "No row values available for matching");
                    return (null, "No row values available", null);
                }

                // Produces a flat object such as {"Name":"Smith","Id":"42"} that is embedded in
                // the prompt's ROWVALUES block.
                rowValuesJson = System.Text.Json.JsonSerializer.Serialize(rowValues);

                try
                {
                    // The value of the last entry returned by GetCurrentDOM is the HTML that is
                    // parsed and searched.
                    var currentDom = webAutomationIntegrator.GetCurrentDOM(true);
                    var cellHtmlCurrent = currentDom.Last().Value;
                    if (!string.IsNullOrEmpty(cellHtmlCurrent))
                    {
                        var doc = new HtmlDocument();
                        doc.LoadHtml(cellHtmlCurrent);

                        // Enabled selectors are tried in order as xpaths against the parsed page;
                        // the first one matching any node wins, and only the outer HTML of its
                        // first match is kept.
                        foreach (var selector in webInstruction.Selectors.Where(s => s.IsEnabled.GetValueOrDefault()))
                        {
                            var tableNode = doc.DocumentNode.SelectNodes(selector.Value);
                            if (tableNode != null)
                            {
                                currentTableHtml = tableNode[0].OuterHtml;
                                logger.Info(LogCyvovelContext.AI, $"Found table HTML using selector, size: {currentTableHtml.Length} characters");
                                usedSelector = selector.Value;
                                break;
                            }
                        }

                        // The recorded table xpath is only a fallback, used when none of the
                        // enabled selectors matched.
                        if (string.IsNullOrEmpty(currentTableHtml) && !string.IsNullOrEmpty(webInstruction.TableData.TableXpath))
                        {
                            var node = doc.DocumentNode.SelectSingleNode(webInstruction.TableData.TableXpath);
                            if (node != null)
                            {
                                currentTableHtml = node.OuterHtml;
                                logger.Info(LogCyvovelContext.AI, $"Found table HTML using TableXpath, size: {currentTableHtml.Length} characters");
                                usedSelector = webInstruction.TableData.TableXpath;
                            }
                        }
                    }

                    // Also catches an empty DOM string, since then neither lookup ran.
                    if (string.IsNullOrEmpty(currentTableHtml))
                    {
                        logger.Warn(LogCyvovelContext.AI, "Could not extract table HTML from page");
                        return (null, "Could not extract table HTML", null);
                    }

                    // Check if table is too big and reduce it if needed
                    currentTableHtml = RemoveHtmlStyleAttributes(currentTableHtml);

                    // The 50000-character limit is measured after style attributes are removed, so
                    // styling alone cannot push a table over it.
                    if (currentTableHtml.Length > 50000)
                    {
                        // Only the screenshot is sent here; the AI is asked which header names
                        // identify the row.
                        var screenshotArray = new List<AiMessageContent> {
                                AiMessageContent.Screenshot(screenshot)
                            };
                        var response = await aiPromptService.AskWithPromptAsync(
                                    AiRequestType.ToIdentifyHeaderIdsInTable, screenshotArray, "Self healing", token, new() { "backend-initiated" });
                        if (response.Response != null)
                        {
                            // The response must be a JSON array of header names; for an empty
                            // array the headers of cells marked IsIdCell are used instead, and
                            // JSON that is not a string list throws into the catch below.
                            var preferredHeaders = System.Text.Json.JsonSerializer.Deserialize<List<string>>(response.Response);
                            if (!preferredHeaders.Any())
                            {
                                //If not found relevant headers, add Id headers to preferred headers
                                preferredHeaders.AddRange(webInstruction.TableRowData.Where(rd => rd.IsIdCell).Select(rd => rd.Header).ToList());
                            }

                            // Collects the recorded values under the chosen headers; these
                            // distinct values and the recorded row xpath go to
                            // RemoveIrrelevantRows, whose result replaces the table HTML sent
                            // later.
                            var headersContentFromRow = webInstruction.TableRowData
                                .Where(c => c.Header != null && preferredHeaders.Contains(c.Header))
                                .Select(c => c.Value)
                                .ToList();
                            currentTableHtml = AiHealTableCellNotFoundRequest.RemoveIrrelevantRows(currentTableHtml, headersContentFromRow.Distinct().ToList(), webInstruction.TableData?.PlayerRowXpath);
                        }
                        else
                        {
                            // A null response from the header request is treated the same as
                            // failing to extract the table.
                            logger.Warn(LogCyvovelContext.AI, "Could not extract table HTML from page");
                            return (null, "Could not extract table HTML", null);
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Any exception while reading the DOM, querying the AI or trimming rows ends
                    // healing with a fixed message.
                    logger.Error(ex, LogCyvovelContext.AI, "Error extracting table HTML");
                    return (null, "Error extracting table HTML", null);
                }


                try
                {
                    var tableHealingResponse = new TableHealingAiResponse();
                    logger.Info(LogCyvovelContext.AI, $"Sending table healing request to AI. display Instruction: {plainInstructionText}, Table HTML size: {currentTableHtml.Length}");

                    // The prompt wraps the instruction, table HTML and row-value JSON in labelled
                    // INSTRUCTION, HTML and ROWVALUES blocks, filled by plain string replacement.
                    var prompt = "Input:\r\n<<<INSTRUCTION\r\n{Instruction}\r\nINSTRUCTION>>>\r\n\r\n<<<HTML\r\n{html}\r\nHTML>>>\r\n\r\n<<<ROWVALUES\r\n{rowValues}\r\nROWVALUES>>>"
                            .Replace("{html}", currentTableHtml)
                            .Replace("{Instruction}", plainInstructionText)
                            .Replace("{rowValues}", rowValuesJson);

                    var messages = new List<AiMessageContent>{
                                AiMessageContent.Text(prompt)
                            };
                    // The screenshot is attached only when one was passed in; the text prompt is
                    // always sent first.
                    if (!string.IsNullOrEmpty(screenshot))
                    {
                        messages.Add(AiMessageContent.Screenshot(screenshot));
                    }
                    var response = await aiPromptService.AskWithPromptAsync(
                                AiRequestType.ToIdentifyCellInTable, messages, "Self healing", token, new() { "table-healing", "xpath-generation" });

                    // A null or empty reply stops healing before any JSON parsing.
                    if (response == null || string.IsNullOrEmpty(response.Response))
                    {
                        logger.Warn(LogCyvovelContext.AI, "AI returned empty response for table healing");
                        return (null, "AI returned empty response", null);
                    }

                    logger.Info(LogCyvovelContext.AI, $"AI table healing response received, length: {response.Response?.Length ?? 0} characters");

                    // Parse the response
                    tableHealingResponse = JsonConvert.DeserializeObject<TableHealingAiResponse>(response.Response);

                    // A reply of JSON null deserializes to null; malformed JSON throws instead and
                    // is caught below.
                    if (tableHealingResponse == null)
                    {
                        logger.Warn(LogCyvovelContext.AI, "Failed to parse AI response JSON");
                        return (null, "Failed to parse AI response", null);
                    }

                    // Error defaults to empty, so only a non-empty error from the AI aborts, and
                    // its text is returned as the message.
                    if (!string.IsNullOrEmpty(tableHealingResponse.Error))
                    {
                        logger.Warn(LogCyvovelContext.AI, "AI reported error: " + tableHealingResponse.Error);
                        return (null, tableHealingResponse.Error, null);
                    }
                    // An empty or missing xpath is rejected even when no error was reported.
                    if (string.IsNullOrEmpty(tableHealingResponse.Xpath))
                    {
                        logger.Warn(LogCyvovelContext.AI, "AI returned empty xpath");
                        return (null, "AI returned empty xpath", null);
                    }

                    logger.Info(LogCyvovelContext.AI, $"AI table healing successful. XPath: {tableHealingResponse.Xpath}, Confidence: {tableHealingResponse.Confidence}");

                    string healedXpath = tableHealingResponse.Xpath;

                    // Check if ElementInsideCellXpath needs to be appended
                    string elementInsideCellXpath = null;
                    RuleObject rule = null;
                    // A missing rule id or unknown rule leaves rule null, so only the
                    // instruction's own flag can then enable recorded inner xpaths.
                    if (webInstruction.RuleId != null)
                    {
                        this._rules.TryGetValue(webInstruction.RuleId, out rule);
                    }

                    // Use the recorded ElementInsideCellXpath when the instruction or its rule asks for it
                    if ((webInstruction.TableData.UseElementInsideCellXpathFromRecording || rule?.TableData?.UseElementInsideCellXpathFromRecording == true)
                        && webInstruction.TableRowData.Any(x => x.ElementInsideCellXpath != null))
                    {
                        // Use first available ElementInsideCellXpath from TableRowData
                        elementInsideCellXpath = webInstruction.TableRowData.First(x => x.ElementInsideCellXpath != null).ElementInsideCellXpath;
                        // Recorded per-cell inner xpaths take priority when the instruction or its
                        // rule asks for them and at least one row cell has one; otherwise the
                        // table-level ElementInsideCellXpath is used, and with neither the healed
                        // xpath stays as returned.
                        logger.Info(LogCyvovelContext.AI, $"Using ElementInsideCellXpath from TableRowData: {elementInsideCellXpath}");
                    }
                    else if (!string.IsNullOrEmpty(webInstruction.TableData.ElementInsideCellXpath))
                    {
                        elementInsideCellXpath = webInstruction.TableData.ElementInsideCellXpath;
                        logger.Info(LogCyvovelContext.AI, $"Using ElementInsideCellXpath from TableData: {elementInsideCellXpath}");
                    }

                    // Filled only when an inner-element xpath is appended and the cell must be
                    // clicked first; otherwise it is returned empty, not null.
                    List<WebSelector> oldSelectors = new List<WebSelector>();
                    if (!string.IsNullOrEmpty(elementInsideCellXpath))
                    {
                        // These selectors target the cell itself, before the inner xpath is
                        // appended, so the cell can be clicked before the inner element is used.
                        if (webInstruction.TableData.ShouldClickOnCell)
                        {
                            WebSelector selector = new WebSelector(
                                         SelectorType.TableCellById,
                                         MustBeRunWith.BothRunsSameTime
                                     )
                            {
                                Value = healedXpath
                            };
                            oldSelectors.Add(selector);

                            // Absolute variant: the table selector plus the healed xpath, e.g.
                            // "//table[@id='t']" + "//tr[2]/td[3]".
                            selector = new WebSelector(
                                         SelectorType.TableCellById,
                                         MustBeRunWith.BothRunsSameTime
                                     )
                            {
                                Value = usedSelector + healedXpath
                            };
                            oldSelectors.Add(selector);
                            logger.Info(LogCyvovelContext.AI, $"Created cell selector for preliminary click: {healedXpath}");
                        }

                        // Strip a leading "." so the relative xpath can be appended to the cell xpath
                        string elementInsideCellXpath2 =  elementInsideCellXpath.StartsWith(".") ? elementInsideCellXpath.Substring(1) : elementInsideCellXpath;

                        // Because a leading "." is dropped, an inner xpath "./a" becomes "/a", so
                        // "//tr[2]/td[3]" becomes "//tr[2]/td[3]/a".
                        healedXpath += elementInsideCellXpath2; 
                        logger.Info(LogCyvovelContext.AI, $"Appended ElementInsideCellXpath to healed XPath: {healedXpath}");
                    }


                    // Return as numbered selector that can be added to the selectors list
                    List<WebSelector> newSelectors = new List<WebSelector>()
                    {
                        new WebSelector(
                            SelectorType.TableCellById,
                            MustBeRunWith.BothRunsSameTime
                        )
                            { Value = healedXpath },
                        new WebSelector(
                            SelectorType.TableCellById,
                            MustBeRunWith.BothRunsSameTime
                        )
                            { Value = usedSelector + healedXpath },
                    };

                    // Both new selectors share the same xpath, once as returned by the AI and once
                    // prefixed with the selector that located the table.
                    return (newSelectors, null, oldSelectors);
                }
                catch (Exception ex)
                {
                    // Covers JSON parsing errors and any failure while building the selectors.
                    logger.Error(ex, LogCyvovelContext.AI, "Error parsing AI table healing response");
                    return (null, "Error parsing AI response", null);
                }
            }
            catch (Exception ex)
            {
                // Last-resort handler; the exception message is passed back to the caller in the
                // result.
                logger.Error(ex, LogCyvovelContext.AI, "Error in AI table healing");
                return (null, "Internal error: " + ex.Message, null);
            }
        }


    }

    /// <summary>
    /// Newtonsoft maps the lowercase JSON keys onto these properties; keys absent from the reply
    /// leave the empty-string defaults, which the healing checks treat as missing.
    /// </summary>
    internal class TableHealingAiResponse
    {
        [JsonProperty("xpath")]
        public string Xpath { get; set; } = string.Empty;

        [JsonProperty("confidence")]
        public string Confidence { get; set; } = string.Empty;

        [JsonProperty("explanation")]
        public string Explanation { get; set; } = string.Empty;

        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no JsonProperty attributes, so the JSON keys must match the property names.
    /// </summary>
    internal class AnlizeActionAiResponse
    {
        public string FinalSentence { get; set; } = string.Empty;
        public string ComponentType { get; set; } = string.Empty;
        public string ParameterTextValue { get; set; } = string.Empty;
    }
    /// <summary>
    /// Holds a single recognized-component string, empty by default.
    /// </summary>
    internal class AnlizeComponentAiResponse
    {
        public string AiRecognizedComponent { get; set; } = string.Empty;
    }

    /// <summary>
    /// Wraps one returned string value, empty by default.
    /// </summary>
    internal class PartOfBuildEvidence
    {
        public string ReturnedValue { get; set; } = string.Empty;
    }

    internal class CheckEmptyClickResponse
    {
        /// <summary>
        /// The property names are camel-cased, matching the JSON keys they are filled from.
        /// </summary>
        public bool isEmptyContainerClick { get; set; }
        public bool highlightExists { get; set; }
    }

    /// <summary>
    /// Success is kept as a string, not a bool, so callers compare its text.
    /// </summary>
    internal class KeywordExtractionResponse
    {
        [JsonProperty("success")]
        public string Success { get; set; } = string.Empty;

        [JsonProperty("wordFound")]
        public string WordFound { get; set; } = string.Empty;

        [JsonProperty("explanation")]
        public string Explanation { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs an improved prompt text with a word, both empty by default.
    /// </summary>
    public class ImprovePromptAndWord
    {
        public string ImprovePrompt { get; set; } = string.Empty;
        public string Word { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries the same HTML content as one string and as an array; none of its members have
    /// defaults, so they start null.
    /// </summary>
    public class WordAndHtmls
    {
        public string word { get; set; }
        public string htmlsAsString { get; set; }
        public string[] htmlsArray { get; set; }
    }
    
    /// <summary>
    /// Mixes public fields with properties; ReturnDomBasedRequestAndStop is a field that defaults
    /// to false.
    /// </summary>
    internal class PreProcessData
    {
        public DomBasedResponse DomBasedResponse;
        public string ActionType { get; set; }
        public string Word { get; set; }
        public string InstructionText { get; set; }
        public string ContainerTag { get; set; }
        public string AiRawResponse { get; set; }
        public bool ReturnDomBasedRequestAndStop;
    }
}
