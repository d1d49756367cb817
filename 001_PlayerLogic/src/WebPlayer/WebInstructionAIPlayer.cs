/*
 * Uses AI prompt requests to turn a web instruction, an HTML snippet and a screenshot into an
 * XPath selector, and to check a page against a plain-language query. CreateXpathSelectorWithAI
 * passes through an access gate, a rule lookup, HTML preparation, a password screen and screenshot
 * extraction. When recording, it then makes up to three AI calls that may rewrite the
 * instruction's display text, and ends with one XPath request whose JSON "xpath" field becomes the
 * selector. ExecuteValidateDomInstruction first asks for knowledge text, then sends it with
 * minimized page HTML and maps a Yes/No answer to a run result. The rules dictionary is read once
 * at construction and shared by all calls on the instance.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HtmlAgilityPack;
using WebRecorder.Common.Context;
using Cyvovel.Infra.Log;
using Microsoft.Playwright;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Support.Extensions;
using Cyvovel.Gui.Common.Localization;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using CyvovelAI.Models.DomBasedRequests;
using CyvovelAI.Utils;
using TelraVan;
using Cyvovel.Infra;
using Cyvovel.Infra.Interfaces;
using TelraVan.Extensions;
using TelraVan.Interfaces;
using TelraVan.Rules.Reader;
using TelraVan.Utils;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Rules;
using System.IO;
using TelraVan.WebRecorder;
using TelraVan.WebRecorder.Model;
using PlayerLogic.WebPlayer.WebSelectors;
using Cyvovel.Infra.Data.Enums;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace PlayerLogic.WebPlayer;

public partial class WebInstructionAIPlayer : InstructionAIPlayer
{
    private readonly IWebAutomationIntegratorsRepository webAutomationIntegratorsRepository;
    /// <summary>
    /// Folder under the user's temp directory, built once per instance from fixed path segments.
    /// </summary>
    private readonly string logFolderPath;
    /// <summary>
    /// Rules keyed by rule id, read once in the constructor; CreateXpathSelectorWithAI looks up the
    /// instruction's RuleId here, and an unknown id leaves the rule null.
    /// </summary>
    private readonly Dictionary<string, RuleObject> _rules;
    /// <summary>
    /// Gate checked before any AI work in CreateXpathSelectorWithAI; without full access the method
    /// returns at once.
    /// </summary>
    private readonly IUserAiAccessLevel _userAiAccessLevel;

    /// <summary>
    /// All AI, prompt, execution, variable and formatting services go to the base player, which
    /// supplies aiPromptService, aiService and the logger used below.
    /// </summary>
    public WebInstructionAIPlayer(IAiService aiService, IAiPromptService aiPromptService,
        IWebAutomationIntegratorsRepository webAutomationIntegratorsRepository, IRulesReader rulesReader,
        IInstructionExecuteManager instructionExecuteManager, IInstructionVariableHelper instructionVariableHelper, 
        IUserAiAccessLevel userAiAccessLevel, IVariablesStringFormatter variablesStringFormatter) : base(instructionVariableHelper, aiService, aiPromptService, instructionExecuteManager, variablesStringFormatter)
    {
        this.webAutomationIntegratorsRepository = webAutomationIntegratorsRepository;
        logFolderPath = Path.Combine(Path.GetTempPath(), "Cyvovel Automation", "AILastInstruction");
        _rules = rulesReader.GetRulesDictionary();
        _userAiAccessLevel = userAiAccessLevel;
    }

    /// <summary>
    /// Returns (selector, healed info, error code); all three null means no selector and no
    /// specific error. The only non-null error code is for password data. htmlIsReady sends html as
    /// is, otherwise it is wrapped first. alsoForSimpleElements forces the XPath request outside
    /// recording. containerTag is reported as the component only when containerTagAlreadyChecked is
    /// true, and a non-empty optionalScreenshot replaces the instruction's own.
    /// </summary>
    public async Task<(WebSelector? selector, IHealedWebSelectorInfo? HealedWebSelectorInfo, AiErrorCode? AiErrorCode)> CreateXpathSelectorWithAI(
        PlayableScriptWebInstruction instruction,
        string html, bool htmlIsReady, bool alsoForSimpleElements, bool fromRecording,
        bool containerTagAlreadyChecked, string containerTag, CancellationToken token, string optionalScreenshot = "")
    {
        // No AI call and no error code is produced for users without full access.
        if (_userAiAccessLevel.HasFullAccess == false)
        {
            return (null, null, null);
        }

        string sentence = instruction.DisplayText;
        foreach (PlayableScriptVariable var in instruction.Variables)
        {
            try
            {
                if (var.Value != null)
                    sentence = sentence.Replace(
                        "{" + var.Name + "}",
                        var.Value.ToLower()
                        );
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.AI, "failed to replace label");
            }
        }

        // Defaults to letting AI rewrite the display text; only a matching keyboard rule turns
        // this off below.
        bool shouldModifySentence = true;
        RuleObject _rule = null;
        if (instruction.RuleId != null)
        {
            _rules.TryGetValue(instruction.RuleId, out _rule);
        }
        // With no rule (null RuleId or id not in the dictionary), rewriting stays enabled.
        if (_rule != null)
        {
            if ((_rule.EventType.Equals("keyboardclick") && instruction.Variables != null
                 && instruction.Variables.Count > 1) || _rule.Description.Equals("Default keyboard rule"))
            {
                // dont modify default keyboard sentences
                // when containers are selected - they will always be descriptive 'type x into element'
                shouldModifySentence = false;
            }
        }

        string[] htmlSnippet;
        // A ready snippet is used as a one-element array; otherwise the raw html goes through
        // FindAndWrapElements, and later steps only ever use the first entry.
        if (htmlIsReady)
        {
            htmlSnippet = [html];
        }
        else
        {
            htmlSnippet = FindAndWrapElements([html], false, false, false, null);
        }


        // An empty result means there is nothing to send, so no AI request is made.
        if (htmlSnippet.Length == 0)
        {
            logger.Error(LogCyvovelContext.AI, "Html Snippet is empty - not sending to AI");
            return (null, null, null);
        }

        // Only the first snippet is screened. A match returns a distinct error code so callers can
        // tell this refusal apart from a plain failure.
        if (ContainsSensitivePasswordData(htmlSnippet[0]))
        {
            logger.Error(LogCyvovelContext.AI, "Html contains password and is not sent to AI");
            return (null, null, AiErrorCode.HtmlContainsSensitivePasswordData);
        }

        // Treats the screenshot as a data URL and keeps the part after the first comma:
        // "data:image/png;base64,AAAA" gives "AAAA". With no comma, IndexOf gives -1, the start
        // becomes 0 and the whole string is kept.
        string? screenshotToSend = instruction.Screenshot?.Substring(instruction.Screenshot.IndexOf(',') + 1);
        // The default empty string means no override, so the instruction's screenshot is used.
        if (optionalScreenshot != "")
        {
            screenshotToSend = optionalScreenshot;
        }

        // Declared outside the try so the outer catch can report the raw response and token counts
        // of a failed attempt.
        AiResponse? aiSelectorResponse = null;
        string autName = "";
        try
        {
            string? component = null;

            // When the container check was not done, component stays null in the returned healed
            // info.
            if (containerTagAlreadyChecked == true)
            {
                component = containerTag;

            }

            // The AUT name is stored in both the success and the failure healed info.
            autName = await GetAutNameAsync(instruction, screenshotToSend);

            // The selector starts without a value; it gets one only when the AI JSON has an
            // "xpath" property.
            WebSelector selector = new WebSelector(SelectorType.WebXPath);
            bool isRecordingAndNonsimple = false;
            bool isEmptyComtainerClick = false;
            bool highlightExists = false;
            string ParameterTextValue = "";

            // Check if this is a generic textless click that needs semantic classification
            // Case-insensitive check to match "Click on element", "Right click on element", etc.
            bool isGenericTextlessClick = instruction.DisplayText.StartsWith("Click on element", StringComparison.OrdinalIgnoreCase) || instruction.DisplayText.StartsWith("Right Click on element", StringComparison.OrdinalIgnoreCase) || instruction.DisplayText.StartsWith("Double Click on element", StringComparison.OrdinalIgnoreCase);

            // The recording path chains up to three AI calls in order: highlight check, action
            // description, then action analysis. Each later call runs only if the earlier ones
            // succeeded.
            if (fromRecording == true)
            {
                string ComponentType = "";

                try
                {
                    // The highlight check sends only the screenshot plus an empty text part.
                    List<AiMessageContent> messageContentUsingHighlight = new List<AiMessageContent>
                    {
                        AiMessageContent.Screenshot(screenshotToSend!),
                        AiMessageContent.Text(string.Empty)
                    };

                    AiResponse? response = await aiPromptService.AskWithPromptAsync(AiRequestType.CheckEmptyMouseClickUsingHighlight, messageContentUsingHighlight, "Generate XPath selector", token, ["backend-initiated"]);

                    // Any AI error message ends the method with all-null results.
                    if (response?.ErrorMessage != null && !string.IsNullOrEmpty(response.ErrorMessage))
                    {
                        logger.Error(LogCyvovelContext.AI, "AI error: " + response.ErrorMessage);
                        logger.Error(LogCyvovelContext.AI, "Error while generating selector from AI.");
                        return (null, null, null);
                    }
                    else
                    {
                        // If deserialization throws, the catch below logs it, highlightExists
                        // stays false and the method returns null next.
                        var parsedResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckEmptyClickResponse>(response.Response);
                        if (parsedResponse != null)
                        {
                            isEmptyComtainerClick = parsedResponse.isEmptyContainerClick;
                            highlightExists = parsedResponse.highlightExists;
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, LogCyvovelContext.AI, "Failed to establish text of element during recording");
                }

                // Without a visible highlight the clicked element cannot be identified, so no
                // selector is attempted.
                if (highlightExists == false)
                {
                    return (null, null, null);
                }
                // An empty-space click replaces the display text and skips description and
                // analysis, so isRecordingAndNonsimple stays false for this call.
                if (isEmptyComtainerClick == true)
                {
                    instruction.DisplayText = "Click on empty space on screen";
                }
                else
                {
                    List<AiMessageContent> messageContentDescribeAction = new List<AiMessageContent>
                    {
                        AiMessageContent.Screenshot(screenshotToSend!),
                    };

                    // Asks for a plain action sentence from the screenshot alone; its text feeds
                    // the analysis request.
                    AiResponse? responseDescribeAction = await aiPromptService.AskWithPromptAsync(AiRequestType.DescribeAction_Only_ActionText, messageContentDescribeAction, "Generate XPath selector", token, ["backend-initiated"]);

                    if (responseDescribeAction?.ErrorMessage != null && !string.IsNullOrEmpty(responseDescribeAction.ErrorMessage))
                    {
                        logger.Error(LogCyvovelContext.AI, "AI error: " + responseDescribeAction.ErrorMessage);
                        logger.Error(LogCyvovelContext.AI, "Error while generating selector from AI.");
                        return (null, null, null);
                    }

                    var parsedResponseDescribeAction = responseDescribeAction.Response;
                    if (parsedResponseDescribeAction != null)
                    {
                        // Wraps the described sentence between "<<<Sentence" and "Sentence>>>"
                        // lines as the text input of the analysis prompt.
                        string humanAnalysis = "Input:\r\n<<<Sentence\r\n" + parsedResponseDescribeAction + "\r\nSentence>>>";

                        List<AiMessageContent> messageContentAnalizeAction = new List<AiMessageContent>
                        {
                            AiMessageContent.Text(humanAnalysis),
                            AiMessageContent.Screenshot(screenshotToSend!)
                        };


                        // The analysis reply is parsed as JSON giving FinalSentence, ComponentType
                        // and ParameterTextValue.
                        AiResponse? responseAnalizeAction = await aiPromptService.AskWithPromptAsync(AiRequestType.AnlizeAction, messageContentAnalizeAction, "Generate XPath selector", token, ["backend-initiated"]);
                        var parsedAnalizeActionResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<AnlizeActionAiResponse>(responseAnalizeAction.Response);

                        // Only update if AI returned valid data AND we should modify the sentence
                        if (parsedAnalizeActionResponse != null && !string.IsNullOrEmpty(parsedAnalizeActionResponse.FinalSentence) && shouldModifySentence)
                        {
                            ComponentType = parsedAnalizeActionResponse.ComponentType;
                            ParameterTextValue = parsedAnalizeActionResponse.ParameterTextValue;
                            string actionSentence = parsedAnalizeActionResponse.FinalSentence;

                            // Restores a placeholder when the selectedValue variable's final value
                            // matches the AI's parameter text, ignoring case. With FinalSentence
                            // "Select #Blue# in Color" and selectedValue "blue", the result is
                            // "Select {selectedValue} in Color".
                            if (instruction.DisplayText.Contains("{selectedValue}"))
                            {
                                PlayableScriptVariable? foundvar = instruction.Variables.FirstOrDefault(v => v.Name == "selectedValue");
                                if (foundvar.FinalValue.ToLower().Equals(parsedAnalizeActionResponse.ParameterTextValue.ToLower()))
                                {
                                    actionSentence = ReplaceFirstMatch(actionSentence, "#(.*?)#", "{selectedValue}");
                                }
                            }

                            // Same restoration for fieldName, again replacing only the first #...#
                            // segment.
                            if (instruction.DisplayText.Contains("{fieldName}"))
                            {
                                PlayableScriptVariable? foundvar = instruction.Variables.FirstOrDefault(v => v.Name == "fieldName");
                                if (foundvar.FinalValue.ToLower().Equals(parsedAnalizeActionResponse.ParameterTextValue.ToLower()))
                                {
                                    actionSentence = ReplaceFirstMatch(actionSentence, "#(.*?)#", "{fieldName}");
                                }
                            }

                            // The {input} placeholder replaces the first !...! segment without any
                            // value comparison.
                            if (instruction.DisplayText.Contains("{input}"))
                            {
                                actionSentence = ReplaceFirstMatch(actionSentence, "!(.*?)!", "{input}");
                            }

                            // Remaining markers are stripped and their inner text kept: "Click
                            // #Save# now" becomes "Click Save now".
                            actionSentence = Regex.Replace(actionSentence, @"#(.*?)#", "$1");
                            actionSentence = Regex.Replace(actionSentence, @"!(.*?)!", "$1");

                            // The pre-AI text is kept in OriginalDisplayText before being
                            // overwritten.
                            instruction.OriginalDisplayText = instruction.DisplayText;
                            instruction.DisplayText = actionSentence;
                            instruction.IsImproveTextUsingAI = true;

                            instruction.DomElementHtml = htmlSnippet[0];
                        }
                        // ComponentType is set only inside the rewrite branch above, so when
                        // rewriting is off it stays "" and this check fails. A component other
                        // than "label" marks the element as non-simple and enables the XPath
                        // request.
                        if (ComponentType != "" && ComponentType.ToLower() != "label")
                        {
                            instruction.AiRecognizedComponent = ComponentType;
                            isRecordingAndNonsimple = true;
                        }


                    }
                    else
                    {
                        // A null description reaches the outer catch. Since aiSelectorResponse is
                        // still null there, the method returns a null selector and null healed
                        // info.
                        throw new InvalidOperationException("AI response could not be parsed.");
                    }
                }

            }


            // When none of the three conditions holds, no XPath request is made,
            // aiSelectorResponse stays null and the method returns all-null below.
            if (isRecordingAndNonsimple || alsoForSimpleElements || isGenericTextlessClick)
            {
                // Keyboard events whose text mentions "column" take this branch. Here a JSON parse
                // failure only nulls the selector value and does not return early, and no "error"
                // property is checked.
                if (instruction.ActionType.Equals(PlayableScriptWebActionType.KeyboardEvent) && instruction.DisplayText.ToLowerInvariant().Contains("column"))
                {
                    // Placeholders are filled with lowercased values: "Set {col} column" with col
                    // = "Price" becomes "Set price column".
                    string CheckDispalyText = instruction.DisplayText;
                    foreach (PlayableScriptVariable var in instruction.Variables)
                    {
                        try
                        {
                            if (var.Value != null)
                                CheckDispalyText = CheckDispalyText.Replace(
                                    "{" + var.Name + "}",
                                    var.Value.ToLower()
                                    );
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, LogCyvovelContext.AI, "failed to replace label");
                        }
                    }

                    // Hidden elements are removed from the wrapped HTML before its first entry is
                    // embedded in the prompt.
                    htmlSnippet = RemoveHiddenElementsFromWrappedHtmls(htmlSnippet);
                    // TableData on the instruction selects the editable-text request type instead
                    // of the plain action-to-XPath one.
                    bool IsEditableTextAction = instruction.TableData != null;
                    AiRequestType actionType = IsEditableTextAction ? AiRequestType.EditableTextAction_to_Xpath : AiRequestType.ActionToXpath;
                    string Prompt = "Action Description: '" + CheckDispalyText + "'\r\n" + "HTML: " + htmlSnippet[0];
                    List<AiMessageContent> messageContent = new List<AiMessageContent>
                    {
                        AiMessageContent.Text(Prompt),
                        AiMessageContent.Screenshot(screenshotToSend!)
                    };
                    aiSelectorResponse = await aiPromptService.AskWithPromptAsync(actionType, messageContent, "Generate XPath selector", token, ["backend-initiated"]);

                    try
                    {
                        using var jsonDoc = System.Text.Json.JsonDocument.Parse(aiSelectorResponse.Response);
                        var root = jsonDoc.RootElement;

                        if (root.TryGetProperty("xpath", out var xpathElement))
                        {
                            selector.Value = xpathElement.GetString();
                            // Turns the recorded parameter text into a placeholder at its first
                            // occurrence: "//td[text()='42']" with ParameterTextValue "42" becomes
                            // "//td[text()='!%EditableText%!']".
                            if (!string.IsNullOrEmpty(ParameterTextValue))
                            {
                                int index = selector.Value.IndexOf(ParameterTextValue);
                                if (index >= 0)
                                {
                                    selector.Value = selector.Value.Substring(0, index)
                                                     + "!%EditableText%!"
                                                     + selector.Value.Substring(index + ParameterTextValue.Length);
                                }

                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // The response is non-null here, so the method still returns a selector
                        // and healed info, but with a null XPath value.
                        logger.Error(e, "Error while extracting XPath from AI response.");
                        selector.Value = null;
                    }
                }
                else
                {
                    // Fills variable placeholders into the display text with lowercased values, as
                    // in the keyboard branch.
                    string Prompt = instruction.DisplayText;

                    foreach (PlayableScriptVariable var in instruction.Variables)
                    {
                        try
                        {
                            if (var.Value != null)
                                Prompt = Prompt.Replace("{" + var.Name + "}", var.Value.ToLower());
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, LogCyvovelContext.AI, "failed to replace label");
                        }
                    }

                    htmlSnippet = RemoveHiddenElementsFromWrappedHtmls(htmlSnippet);
                    bool IsEditableTextAction = instruction.TableData != null;
                    AiRequestType actionType = IsEditableTextAction ? AiRequestType.EditableTextAction_to_Xpath : AiRequestType.ActionToXpath;
                    Prompt = "Action Description: '" + Prompt + "'\r\n" + "HTML: " + htmlSnippet[0];
                    List<AiMessageContent> messageContent = new List<AiMessageContent>
                    {
                        AiMessageContent.Text(Prompt),
                        AiMessageContent.Screenshot(screenshotToSend!)
                    };

                    aiSelectorResponse = await aiPromptService.AskWithPromptAsync(actionType, messageContent, "Generate XPath selector", token, ["backend-initiated"]);
                    try
                    {
                        using var jsonDoc = System.Text.Json.JsonDocument.Parse(aiSelectorResponse.Response);
                        var root = jsonDoc.RootElement;

                        // An "error" property in the AI JSON means no usable element, so the
                        // method returns all-null before the xpath is read.
                        if (root.TryGetProperty("error", out var errorElement))
                        {
                            return (null, null, null);
                        }
                        if (root.TryGetProperty("xpath", out var xpathElement))
                        {
                            selector.Value = xpathElement.GetString();
                            if (!string.IsNullOrEmpty(ParameterTextValue))
                            {
                                int index = selector.Value.IndexOf(ParameterTextValue);
                                if (index >= 0)
                                {
                                    selector.Value = selector.Value.Substring(0, index)
                                                     + "!%EditableText%!"
                                                     + selector.Value.Substring(index + ParameterTextValue.Length);
                                }

                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // In this branch a parse failure returns a null selector and null healed
                        // info instead of going on.
                        logger.Error(e, LogCyvovelContext.AI, "Error while generating selector from AI.");
                        IHealedWebSelectorInfo failedSelector = null;
                        return (null, failedSelector, null);
                    }
                }
            }

            // Reset on every path that reaches here, whatever earlier steps did.
            selector.Type = SelectorType.WebXPath;

            // A non-null response returns the selector even when no "xpath" property was found.
            // The healed info records the xpath, the sent snippet, component, AUT name, token
            // counts and MustBeRunWith.
            if (aiSelectorResponse != null)
            {
                IHealedWebSelectorInfo selectorResult = new HealedWebSelectorInfo(selector.Value, selector.Type.ToString(), htmlSnippet[0], component, autName, aiSelectorResponse.TotalInputTokens, aiSelectorResponse.TotalOutputTokens, selector.MustBeRunWith.ToString());
                return (selector, selectorResult, null);
            }
            else
            {
                return (null, null, null);
            }


        }
        catch (Exception e)
        {
            // Failure info is built only when a raw response exists. It carries "Internal Error: "
            // plus that response, the html as passed in rather than the wrapped snippet, and the
            // token counts.
            IHealedWebSelectorInfo? failedSelector = null;
            if (aiSelectorResponse != null && aiSelectorResponse.Response != null)
            {
                failedSelector = new HealedWebSelectorInfo("Internal Error: " + aiSelectorResponse.Response, SelectorType.WebXPath.ToString(), html, null, autName, aiSelectorResponse.TotalInputTokens, aiSelectorResponse.TotalOutputTokens, "");
            }
            logger.Error(e, LogCyvovelContext.AI, "Error while generating selector from AI.");
            return (null, failedSelector, null);
        }
    }

    /// <summary>
    /// Regex.Replace with an evaluator visits every match. The captured flag lets only the first be
    /// replaced, and later matches are returned unchanged. ("a #x# b #y#", "#(.*?)#", "{v}") gives
    /// "a {v} b #y#". Because an evaluator is used, "$1" in the replacement is not expanded.
    /// </summary>
    public static string ReplaceFirstMatch(string input, string pattern, string replacement)
    {
        bool firstMatchOnly = true;
        return Regex.Replace(input, pattern, match =>
        {
            if (firstMatchOnly)
            {
                firstMatchOnly = false;
                return replacement;
            }
            return match.Value;
        });
    }

    /// <summary>
    /// Null or empty html returns false. Otherwise it flags an input tag whose type is "password"
    /// in quotes, or an input whose id or name contains "password" and, later in the same tag, has
    /// a non-empty value or cyvovel-input-val or previous-cyvovel-input-val attribute.
    /// </summary>
    private bool ContainsSensitivePasswordData(string html)
    {
        if (string.IsNullOrEmpty(html)) return false;

        // Check for password input fields
        if (Regex.IsMatch(html, @"<input[^>]*type\s*=\s*['""]password['""][^>]*>", RegexOptions.IgnoreCase))
        {
            return true;
        }

        // Check for password fields by id/name attributes
        if (Regex.IsMatch(html, @"<input[^>]*(id|name)\s*=\s*['""][^'""]*password[^'""]*['""][^>]*(value|cyvovel-input-val|previous-cyvovel-input-val)\s*=\s*['""][^'""]+['""]", RegexOptions.IgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the current page against the instruction's "Query" variable with two AI calls:
    /// knowledge text first, then a validate request carrying that knowledge and the minimized
    /// HTML. It returns Pass only for a Yes answer.
    /// </summary>
    public async Task<WebInstructionPlayerResult> ExecuteValidateDomInstruction(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token, InstructionConfiguration? instructionConfiguration = null)
    {
        // The last-instruction AI log is cleared before this instruction runs.
        clearAILastInstructionLog();
        Dictionary<string, string> dOM = webAutomationIntegrator.GetCurrentDOM(true);

        try
        {
            string? input = _instructionVariableHelper.GetVariableValue(webInstruction, "Query");
            // An empty or missing query returns QueryIsEmpty without any AI call.
            if (string.IsNullOrEmpty(input))
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Query is empty", ErrorCodes.QueryIsEmpty);
            }
            // A null response leaves the knowledge empty, and the validate request is still sent.
            var validateDomRequestKnowledge = await aiPromptService.AskWithPromptAsync(AiRequestType.AbstractionLayer_LocotaValidateDom, input, "AI Prompt", token, ["LocotaValidateDom"]);

            var knowledge = validateDomRequestKnowledge?.Response ?? string.Empty;

            // The knowledge text is passed to the constructor and also set as Word.
            AiValidateDomRequest request = new AiValidateDomRequest(knowledge, false, webInstruction.AiSettings)
            {
                Id = webInstruction.Uid,
                UserPrompt = input,
                Word = knowledge,
                FeatureName = "AI Prompt"
            };

            // Simplify DOM for AI
            SetMinimizedHtmlForAi(request, null, webAutomationIntegrator, true);

            var response = await aiService.AskAsync(request, token, instructionExecuteManager);

            if (response.ErrorCode == AiErrorCode.NoError)
            {
                // Parsing ignores case, so "yes" and "YES" both map to Yes. Other enum members
                // return the raw text as the error, and text that is not an enum name gives
                // AIInvalidResult.
                if (Enum.TryParse<AiValidateReponseType>(response.Response, true, out var parsedResponse))
                {
                    switch (parsedResponse)
                    {
                        case AiValidateReponseType.Yes:
                            return new WebInstructionPlayerResult(InstructionRunStatus.Pass) { AiRawResponse = response.Response };
                        case AiValidateReponseType.No:
                            return new WebInstructionPlayerResult(InstructionRunStatus.Error, CyvovelStrings.ExpressionEvaluatedAsFalse, ErrorCodes.AI_ResponseEvaluatedAsFalse) { AiRawResponse = response.Response };
                        default:
                            return new WebInstructionPlayerResult(InstructionRunStatus.Error, response.Response, response.GetErrorCode()) { AiRawResponse = response.Response };
                    }
                }

                return new WebInstructionPlayerResult(InstructionRunStatus.Error, AiInvalidResponse, ErrorCodes.AIInvalidResult) { AiRawResponse = response.Response };
            }
            else
            {
                // A service-level error passes on its message, or an empty string when null, and
                // its error code.
                return new WebInstructionPlayerResult(
                    InstructionRunStatus.Error,
                    response.ErrorMessage ?? string.Empty,
                    response.GetErrorCode()
                ) { AiRawResponse = response.Response };
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.AI, "Error retrieving DOM");
            // Fall through to return at the end
        }

        // Reached only when the try block throws; every path inside it returns.
        return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Could not read the page structure — AI healing cannot proceed", ErrorCodes.EngineConnectionLost);
    }
}
