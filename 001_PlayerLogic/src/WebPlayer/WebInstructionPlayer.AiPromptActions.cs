/*
 * Uses an AI service to find and act on web elements for web instruction playback, as part of the
 * WebInstructionPlayer partial class. One route asks the AI for an XPath selector, adds it to the
 * instruction and runs it through RunAfterAISelectorAdded. The other route asks the AI for an
 * XPath, or for screen coordinates, and keeps only the matches whose content fits the recorded
 * text. It then passes them to ExecuteAiFoundElements, which acts on the first suitable element or
 * builds a not-found result through createErrorWebInstructionPlayerResult. Both routes attach the
 * AI's improved prompt and its healed-selector record, marked Active or Deleted and labelled with
 * where it was created, to the step result. An action that passes on an AI-found element is
 * reported as Warning with an error code rather than Passed.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;

namespace PlayerLogic.WebPlayer;

public partial class WebInstructionPlayer
{
    /// <summary>
    /// Asks the AI for an XPath selector, then either reports not-found or runs the instruction
    /// with that selector. A null selector gives an ElementNotFoundError result with
    /// ErrorCodes.NoElementFound, and the healed record is marked Deleted. Otherwise the selector
    /// is normalized and run, and the healed record is marked Active, or Deleted with a "FAILED: "
    /// prefix when the run fails. An exception inside the try is logged and turned into a not-found
    /// result with a newly taken screenshot.
    /// </summary>
    private async Task<WebInstructionPlayerResult> CreateXpathSelectorAndExecuteDuringPlay(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        InstructionConfiguration instructionConfiguration,
        CancellationToken token,
        string screenshot)
    {
        // These are declared outside the try so the catch block can still attach the healed record
        // and improved prompt text gathered before the failure.
        WebInstructionPlayerResult? stepResult = null;
        IHealedWebSelectorInfo? healedWebSelectorInfo = null;
        var aiImprovedText = string.Empty;
        try
        {
            var (xpathRequestResponse, selectorSuggestedByAI, resultHealedWebSelectorInfo, aiErrorCode) =
                await webInstructionAiPlayer.CreateXpathSelectorWithAINotDuringRecording(
                    webInstruction, token, screenshot, instructionConfiguration);

            // The record is kept in the outer variable so the catch block can mark it Deleted if a
            // later step throws.
            healedWebSelectorInfo = resultHealedWebSelectorInfo;
            // From here on, RunAfterAISelectorAdded uses the token the execute manager holds for
            // this instruction's Uid, not the token the caller passed in.
            token = instructionExecuteManager!.GetCancellationToken(webInstruction.Uid);
            aiImprovedText = xpathRequestResponse.ImprovedPrompt;
            
            if (selectorSuggestedByAI == null)
            {
                var findElementResultWithoutXPath = new FindElementResult(
                    FindElementResultStatus.ElementNotFoundError,
                    null,
                    null,
                    string.Empty);
                // The caller's screenshot is reused, not retaken, and only when the configuration
                // asks for screenshots; otherwise the result carries an empty string.
                var screenshotWithoutXpath = instructionConfiguration.ShouldTakeScreenshots ? screenshot : String.Empty;
                stepResult = ConvertFindElementResultToPlayerResult(findElementResultWithoutXPath);
                stepResult.ImproveText = aiImprovedText;
                stepResult.ErrorCode = ErrorCodes.NoElementFound;
                stepResult.ErrorMessage = ElementNotFoundByAi;
                stepResult.Screenshot = screenshotWithoutXpath;
                // A new Guid identifies the screenshot in the result, even when the screenshot
                // string is empty.
                stepResult.ScreenshotId = Guid.NewGuid();

                if (healedWebSelectorInfo != null)
                {
                    stepResult.FailureReasonAi = "XPATH Failure: " + healedWebSelectorInfo.Selector;
                    // "play" marks the record as produced during playback, and Deleted marks the
                    // AI suggestion as not usable.
                    healedWebSelectorInfo.CreatedDuring = "play";
                    healedWebSelectorInfo.PlayStatus = PlayStatusType.Deleted;
                    stepResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
                }
                
                return stepResult;
            }
            
            NormalizeSelectorsWithEditableText(healedWebSelectorInfo, selectorSuggestedByAI, webInstruction);
            // Runs the instruction with the AI selector, which is looked up by its Id.
            stepResult = await RunAfterAISelectorAdded(selectorSuggestedByAI.Id, webInstruction, webAutomationIntegrator,
                instructionConfiguration, token, null, true);
            stepResult.ImproveText = aiImprovedText;
            if (healedWebSelectorInfo != null)
            {
                healedWebSelectorInfo.CreatedDuring = "play";
                healedWebSelectorInfo.PlayStatus = PlayStatusType.Active;

                if (stepResult.Status == InstructionRunStatus.Failed)
                {
                    logger.Info(LogCyvovelContext.Player, "Xpath selector failed to find elements or to run");
                    // On failure the AI selector is removed from the instruction's selector list.
                    // The only exception is the error code ExecutionFailedWithAISelector, where
                    // the selector stays in the list.
                    if (stepResult.ErrorCode != ErrorCodes.ExecutionFailedWithAISelector)
                    {
                        webInstruction.Selectors.Remove(selectorSuggestedByAI);
                    }

                    // The record is still added to the result below, now prefixed "FAILED: " and
                    // Deleted, so the failed suggestion is reported.
                    healedWebSelectorInfo.Selector = "FAILED: " + healedWebSelectorInfo.Selector;
                    healedWebSelectorInfo.PlayStatus = PlayStatusType.Deleted;
                }

                stepResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
            }
            
            // Set on every path after the null check, pass or fail, so the result shows which
            // XPath the AI proposed.
            stepResult.ActualXpath = selectorSuggestedByAI.Value;
            return stepResult;
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.Player, "Error finding an AI Xpath Locator");
            var findElementResultWithoutXPath = new FindElementResult(
                FindElementResultStatus.ElementNotFoundError,
                null,
                null,
                string.Empty);
            // CancellationToken.None lets the screenshot be taken even if the step's token has
            // been cancelled. The screenshot passed in by the caller is replaced.
            screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None,
                instructionConfiguration.ShouldTakeScreenshots);
            stepResult = ConvertFindElementResultToPlayerResult(findElementResultWithoutXPath);
            stepResult.ImproveText = aiImprovedText;
            stepResult.ErrorCode = ErrorCodes.NoElementFound;
            stepResult.Screenshot = screenshot;
            stepResult.ScreenshotId = Guid.NewGuid();

            // The record is non-null only if the AI call returned before the exception. It is then
            // reported as Deleted, and CreatedDuring is left unchanged.
            if (healedWebSelectorInfo != null)
            {
                healedWebSelectorInfo.PlayStatus = PlayStatusType.Deleted;
                stepResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
            }
            return stepResult;
        }
    }

    // Checks an AI-found element's visible text / content / value against the recorded Text, so the
    // other matches on the page are rejected and only an element holding the expected value is used.
    private List<IElementWrapper> KeepElementsMatchingPatternText(List<IElementWrapper> elements,
        PlayableScriptWebInstruction webInstruction)
    {
        // Where keeps the input order, so elements[0] afterwards is the first matching element in
        // the order the finder returned them.
        return elements.Where(element => MatchesPatternText(element, webInstruction)).ToList();
    }

    /// <summary>
    /// A missing textContent or value attribute counts as empty text. Any exception while reading
    /// the element makes it a non-match, so the element is filtered out instead of stopping the
    /// step.
    /// </summary>
    private bool MatchesPatternText(IElementWrapper element, PlayableScriptWebInstruction webInstruction)
    {
        try
        {
            return FoundElementRules.TextMatchesRecorded(webInstruction,
                element.Text,
                element.GetAttribute("textContent") ?? string.Empty,
                element.GetAttribute("value") ?? string.Empty);
        }
        catch (Exception ex)
        {
            logger.Debug(LogCyvovelContext.Player, "Could not read the text of an AI-found element: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs an AI prompt step, or an AI fallback for a step, without adding a selector to the
    /// instruction. With runWithScreenshot the AI returns click coordinates. Otherwise it returns
    /// an XPath or an action type that needs no element. Found elements are filtered by the
    /// recorded text and run by ExecuteAiFoundElements; isFallback only changes how the healed
    /// record is labelled.
    /// </summary>
    public async Task<WebInstructionPlayerResult> ExecuteAIPromptActionOrAIFallback(
    PlayableScriptWebInstruction webInstruction,
    IWebAutomationIntegrator webAutomationIntegrator,
    InstructionConfiguration instructionConfiguration,
    CancellationToken token,
    bool isFallback,
    string screenshot,
    bool runWithScreenshot = false,
    List<ParameterDetails>? parameters = null)
    {
        // elements stays empty on every path where the AI gives nothing usable, and an empty list
        // ends in a not-found result.
        var elements = new List<IElementWrapper>();
        WebInstructionPlayerResult? stepResult = null;
        // xpathFromAi stays empty on the coordinate path, so the result's ActualXpath is empty
        // there.
        var xpathFromAi = string.Empty;
        var errorFromAi = string.Empty;
        IHealedWebSelectorInfo? healedWebSelectorInfo = null;
        var aiImprovedText = "";
        // The coordinate branch never sets the healed record, so only the XPath branch can report
        // one.
        string? responseFromAi;

        if (runWithScreenshot)
        {
            // Fallback path: ask the AI for click coordinates on the current screenshot
            responseFromAi = await webInstructionAiPlayer.GetInstructionCoordinatesByScreenshotWithAI(
                webInstruction, screenshot, token);

            // Only a response containing "coordinates:", in any letter case, is used. Any other
            // response leaves elements empty, and the step ends as not-found with an empty error
            // text.
            if (!string.IsNullOrEmpty(responseFromAi) &&
                responseFromAi.Contains("coordinates:", StringComparison.OrdinalIgnoreCase))
            {
                // For the response "coordinates: 120, 340" this gives "120, 340", which becomes
                // the two arguments of document.elementFromPoint in the script below. Replace
                // matches only this exact casing and spacing.
                var coordinates = responseFromAi.Replace("coordinates: ", "");
                // The script first removes the marker attribute from every element, so a mark left
                // by an earlier run is not found. It then marks the single element at the point,
                // if there is one.
                webAutomationIntegrator.ExecuteJS($"document.querySelectorAll('[{AiCoordinateHitAttribute}]')" +
                                                  $".forEach(function (e) {{ e.removeAttribute('{AiCoordinateHitAttribute}'); }});" +
                                                  $"var hit = document.elementFromPoint({coordinates});" +
                                                  $"if (hit) {{ hit.setAttribute('{AiCoordinateHitAttribute}', '1'); }}");
                // Finds elements carrying data-cyvovel-ai-hit='1' by XPath, which turns the
                // coordinate hit into an IElementWrapper the rest of the method can execute.
                elements = FinderFor(webAutomationIntegrator).FindByXPath(
                    "//*[@data-cyvovel-ai-hit='1']", webAutomationIntegrator);

                logger.Debug(LogCyvovelContext.Player, $"***fallback by screenshot at ({coordinates}): {elements.Count} element(s)");
            }
        }
        else
        {
            // Ask the AI for an xpath for the instruction
            (var xpathRequestResponse, healedWebSelectorInfo, responseFromAi) =
                await webInstructionAiPlayer.GetInstructionImmidiateXpathWithAI(
                    webInstruction, screenshot, token, instructionConfiguration);
            // Only the first AI response's improved prompt is kept. The second request in the
            // "need to first click" branch does not change it.
            aiImprovedText = xpathRequestResponse.ImprovedPrompt;
            
            // The switch into the instruction's shadow DOMs and frames happens before any XPath
            // lookup below.
            if (webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Any())
            {
                var domDataRunStatuses = new Dictionary<Guid, bool>();
                var frames = webInstruction.EmbeddedDocumentsList.Select(domData => new DomData(
                    domData.Type, domData.Value, domData.XPath)).ToList();
                await webAutomationIntegrator.SwitchToShadowDomAndFrame(frames, domDataRunStatuses, webAutomationIntegrator);
            }
            
            // The AI can decide no element is needed, e.g. a key-hit
            if (xpathRequestResponse.ActionType.Equals("KeyHitNoElement"))
            {
                // The same SendKeys value is passed as both arguments. The result starts as
                // Success and is at once set to Warning with AiActionNeeded, so the key press is
                // flagged like other AI actions.
                webAutomationIntegrator.PressKeyWithoutElement(webInstruction.SendKeys, webInstruction.SendKeys);
                var keyResult = new WebInstructionPlayerResult(InstructionRunStatus.Success);
                keyResult.Status = InstructionRunStatus.Warning;
                keyResult.ErrorCode = ErrorCodes.AiActionNeeded;
                keyResult.ImproveText = aiImprovedText;
                keyResult.AiRawResponse = responseFromAi;
                return keyResult;
            }
            
            // OpenUrl is a browser navigation, not an element action, so perform it directly
            if (xpathRequestResponse.ActionType.Equals("OpenUrl"))
            {
                var navigationResult = await HandleWebNavigation(
                    webInstruction, webAutomationIntegrator, instructionConfiguration, token);

                // A navigation that succeeded comes back as Warning; a failed one keeps its own
                // status and error.
                if (navigationResult.Status == InstructionRunStatus.Success)
                {
                    navigationResult.Status = InstructionRunStatus.Warning;
                    navigationResult.ErrorCode = ErrorCodes.AiActionNeeded;
                }
                // The improved prompt and the raw AI reply are attached whatever the navigation
                // outcome.
                navigationResult.ImproveText = aiImprovedText;
                navigationResult.AiRawResponse = responseFromAi;
                return navigationResult;
            }

            // An XPath is used only when the AI reported no error, the XPath is not blank, and its
            // lowercased form does not start with NotFound. Anything else goes to the else branch
            // with the AI's error text.
            if (xpathRequestResponse.Error == "" && 
                !string.IsNullOrWhiteSpace(xpathRequestResponse.Xpath) &&
                !xpathRequestResponse.Xpath.ToLowerInvariant().StartsWith(NotFound))
            {
                xpathFromAi = xpathRequestResponse.Xpath;

                // A reply starting with "need to first click: ", in any case, names an element to
                // click before the real XPath is requested.
                if (!xpathFromAi.ToLower().StartsWith("need to first click: "))
                {
                    elements = FinderFor(webAutomationIntegrator).FindByXPath(xpathRequestResponse.Xpath, webAutomationIntegrator);
                    // When the XPath matches nothing in the current document,
                    // SwitchToIframeContainingXpath is given the XPath and the AI's Word. Only a
                    // non-null return leads to a second search.
                    if (elements.Count == 0 &&
                        await webInstructionAiPlayer.SwitchToIframeContainingXpath(xpathFromAi, xpathRequestResponse.Word, webAutomationIntegrator) != null)
                    {
                        elements = FinderFor(webAutomationIntegrator).FindByXPath(xpathFromAi, webAutomationIntegrator);
                    }
                }
                else
                {
                    logger.Info(LogCyvovelContext.Player, "Handling click on input before enter value");
                    // this mode is for page that fill the filed with label instead of placholder
                    // in this case we wants to click on the element and take new screenshot, then try to get another xapth from the ai
                    var xpath = xpathFromAi.Substring(21).Trim();
                    elements = FinderFor(webAutomationIntegrator).FindByXPath(xpath, webAutomationIntegrator);
                    // When the first XPath matches nothing there is nothing to click, and the AI is
                    // asked again on the page as it is.
                    if (elements.Count > 0)
                    {
                        webAutomationIntegrator.ClickElement(elements[0]);
                    }
                    // The screenshot is always taken here (true), whatever the configuration,
                    // because the second AI request works from the page after the click.
                    screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None,
                        true);
                    (xpathRequestResponse, healedWebSelectorInfo, responseFromAi) =
                        await webInstructionAiPlayer.GetInstructionImmidiateXpathWithAI(webInstruction, screenshot,
                            token, instructionConfiguration);
                    // The second reply is searched when it has an empty error and a non-blank
                    // XPath. That XPath replaces xpathFromAi and is reported as ActualXpath.
                    if (xpathRequestResponse.Error == string.Empty && !string.IsNullOrWhiteSpace(xpathRequestResponse.Xpath))
                    {
                        xpathFromAi = xpathRequestResponse.Xpath;
                        elements = FinderFor(webAutomationIntegrator).FindByXPath(xpathRequestResponse.Xpath, webAutomationIntegrator);
                    }
                    else
                    {
                        // A blank XPath gets its own message; otherwise the AI's error text is
                        // reported.
                        errorFromAi = string.IsNullOrWhiteSpace(xpathRequestResponse.Xpath)
                            ? "AI returned empty xpath"
                            : xpathRequestResponse.Error;
                        logger.Warn(LogCyvovelContext.Player, "Failed to get Xpath with AI: " + errorFromAi);
                    }
                }
            }
            else
            {
                // errorFromAi carries the AI's error into createErrorWebInstructionPlayerResult.
                // There, text starting with NotFound maps to NoElementFoundByAI.
                errorFromAi = xpathRequestResponse.Error;
                logger.Warn(LogCyvovelContext.Player, "Failed to get Xpath with AI: " + xpathRequestResponse.Error);
            }
        }

        // The recorded Text is the expected element content, so drop found elements that don't match it
        if (FoundElementRules.HasPatternText(webInstruction) && elements.Count > 0)
        {
            elements = KeepElementsMatchingPatternText(elements, webInstruction);
            if (elements.Count == 0)
            {
                // Emptying the list makes ExecuteAiFoundElements report not-found with this
                // message, rather than acting on an element with other content.
                errorFromAi = "The element found by AI does not match '" + webInstruction.DomElementText + "'";
                logger.Warn(LogCyvovelContext.Player, errorFromAi);
            }
        }

        // AiActionNeeded is the code set when the action passes. The token is passed, but
        // ExecuteAiFoundElements runs the instruction with CancellationToken.None.
        stepResult = await ExecuteAiFoundElements(elements, webInstruction, xpathFromAi, errorFromAi, ErrorCodes.AiActionNeeded, webAutomationIntegrator, instructionConfiguration, token);
        stepResult.ImproveText = aiImprovedText;
        stepResult.AiRawResponse = responseFromAi;

        if (healedWebSelectorInfo != null)
        {
            // A selector already marked Deleted passes its text on as the failure reason, unless
            // execution set a reason already, and stays Deleted; otherwise CreatedDuring records
            // which path produced it.
            if (healedWebSelectorInfo.PlayStatus == PlayStatusType.Deleted)
            {
                // ??= keeps a reason that execution already set, and a null Selector becomes an
                // empty string.
                stepResult.FailureReasonAi ??= healedWebSelectorInfo.Selector ?? "";
            }
            else
            {
                if (webInstruction.SubType == PlayableScriptInstructionSubType.AIprompt)
                {
                    healedWebSelectorInfo.PlayStatus = PlayStatusType.Active;
                    healedWebSelectorInfo.CreatedDuring = "AIprompt";
                }
                else if (isFallback)
                {
                    healedWebSelectorInfo.PlayStatus = PlayStatusType.Active;
                    healedWebSelectorInfo.CreatedDuring = "fallback";
                }
                else
                {
                    // In this branch PlayStatus is left as the AI service set it.
                    healedWebSelectorInfo.CreatedDuring = "unclear";
                }
            }

            stepResult.HealedWebSelectorInfoList.Add(healedWebSelectorInfo);
        }

        return stepResult;
    }

    /// <summary>
    /// Picks one element from the AI matches and runs the instruction on it, or builds a not-found
    /// result. With several matches, only displayed ones are kept; for SendKeysToDocument every
    /// element counts. If none is displayed, all are kept, so the first match is used. Example:
    /// with three matches and only the second displayed, the second is run; with three and none
    /// displayed, the first is run.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecuteAiFoundElements(
        List<IElementWrapper> elements,
        PlayableScriptWebInstruction webInstruction,
        string actualXpath,
        string errorFromAi,
        ErrorCodes errorCode,
        IWebAutomationIntegrator webAutomationIntegrator,
        InstructionConfiguration instructionConfiguration,
        CancellationToken? token = null)
    {
        WebInstructionPlayerResult? stepResult;
        if (elements.Any())
        {
            var filteredElements = elements;
            if (elements.Count > 1)
            {
                filteredElements = elements.Where(element =>
                    IsElementDisplayed(element) ||
                    webInstruction.ActionType == PlayableScriptWebActionType.SendKeysToDocument
                ).ToList();
                
                logger.Info(LogCyvovelContext.Player, $"| Found {filteredElements.Count} element after display text filtering");
                if (filteredElements.Count == 0)
                {
                    filteredElements = elements;
                }
            }

            if (filteredElements.Count > 0)
            {
                var findElementResult = new FindElementResult(
                    FindElementResultStatus.ElementFoundOk,
                    filteredElements[0],
                    null,
                    actualXpath);

                webAutomationIntegrator.CloseAlertDialog(true);
                // Uses CancellationToken.None, so this method's token parameter cannot cancel the
                // element action.
                stepResult = await ExecuteWebInstruction(webInstruction, webAutomationIntegrator,
                    findElementResult.ElementFound, instructionConfiguration, CancellationToken.None);
                // Only Passed becomes Warning. Any other status, including Failed, is returned
                // unchanged by the return below.
                if (stepResult.Status == InstructionRunStatus.Passed)
                {
                    //we want to stop in these case and place alert to user that the action is for info.
                    stepResult.Status = InstructionRunStatus.Warning;
                    stepResult.ErrorCode = errorCode; 
                    // When DisplayText contains "*Using AI", ErrorMessage is left unset. Other
                    // steps get "AI locator: " plus the XPath, so the warning shows which locator
                    // was used.
                    var isAIPrompt = webInstruction.DisplayText.Contains("*Using AI");
                    if (!isAIPrompt)
                    {
                        stepResult.ErrorMessage = "AI locator: " + findElementResult.ActualXpath;
                        logger.Info(LogCyvovelContext.Player, "AI locator: " + findElementResult.ActualXpath);
                    }
                    stepResult.LocatorRunStatuses = findElementResult.LocatorRunStatuses;
                    stepResult.TextConditionStatuses = findElementResult.TextConditionStatuses;
                    stepResult.EmbeddedDocumentsListRunStatuses = findElementResult.EmbeddedDocumentsListRunStatuses;
                    stepResult.LocatorMessages = findElementResult.LocatorMessages;
                    // On the coordinate path this is the empty XPath, because xpathFromAi is never
                    // set there.
                    stepResult.ActualXpath = findElementResult.ActualXpath;
                    return stepResult;
                }

                return stepResult;
            }

            stepResult = await createErrorWebInstructionPlayerResult(
                webInstruction, errorFromAi,
                webAutomationIntegrator, instructionConfiguration, CancellationToken.None);
        }
        else
        {
            stepResult = await createErrorWebInstructionPlayerResult(
                webInstruction, errorFromAi,
                webAutomationIntegrator, instructionConfiguration, CancellationToken.None);
        }

        return stepResult;
    }
    /// <summary>
    /// Builds the not-found result for AI lookups. An error equal to ElementNotFoundByAi, or
    /// starting with NotFound, gets NoElementFoundByAI and the message ElementNotFoundByAi. Any
    /// other error keeps its own text and gets NoElementFound.
    /// </summary>
    private async Task<WebInstructionPlayerResult> createErrorWebInstructionPlayerResult(
        PlayableScriptWebInstruction webInstruction,
        string errorFromAi,
        IWebAutomationIntegrator webAutomationIntegrator,
        InstructionConfiguration instructionConfiguration,
        CancellationToken token)
    {
        var findElementResult = new FindElementResult(
            FindElementResultStatus.ElementNotFoundError,
            null,
            null,
            string.Empty);

        var isAI = false;
        string? failureReasonAi = null;
        if (errorFromAi.StartsWith(NotFound) || errorFromAi == ElementNotFoundByAi)
        {
            // For NotFound followed by " no button", the reason becomes "no button". NotFound
            // alone gives null, so FailureReasonAi below falls back to the message.
            failureReasonAi = errorFromAi.StartsWith(NotFound) && errorFromAi.Length > NotFound.Length
                ? errorFromAi.Substring(NotFound.Length).Trim()
                : null;
            errorFromAi = ElementNotFoundByAi;
            isAI = true;
        }

        var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token,
            instructionConfiguration.ShouldTakeScreenshots);
        var stepResult = ConvertFindElementResultToPlayerResult(findElementResult);
        stepResult.ErrorCode = isAI ? ErrorCodes.NoElementFoundByAI : ErrorCodes.NoElementFound;
        // ?? replaces only null, so an empty errorFromAi is stored as an empty message. That
        // happens when an XPath matched nothing without an AI error.
        stepResult.ErrorMessage = errorFromAi ?? ElementNotFoundByAi;
        stepResult.Screenshot = screenshot;
        stepResult.ScreenshotId = Guid.NewGuid();
        stepResult.FailureReasonAi = failureReasonAi ?? errorFromAi ?? ElementNotFoundByAi;
        return stepResult;
    }

    /// <summary>
    /// Runs an instruction that needs no element. A non-null result from
    /// TryExecuteWebInstructionWithSubTypeWithoutElement is returned as is. Otherwise
    /// Variables[0].FinalValue is pressed as a key and Success is returned; the instruction must
    /// then have at least one variable.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecuteWebInstructionWithoutElement(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        InstructionConfiguration instructionConfiguration,
        CancellationToken token,
        List<ParameterDetails>? parameters = null)
    {
        WebInstructionPlayerResult? stepResult;
        var webInstructionPlayerResultNullable = await TryExecuteWebInstructionWithSubTypeWithoutElement(webInstruction, webAutomationIntegrator,
            instructionConfiguration, token, parameters);
        stepResult = webInstructionPlayerResultNullable;
        if (stepResult != null)
        {
            return stepResult ?? new WebInstructionPlayerResult(InstructionRunStatus.Failed);
        }
        webAutomationIntegrator.PressKeyWithoutElement(
            webInstruction.Variables[0].FinalValue,
            webInstruction.Variables[0].FinalValue);
        return new WebInstructionPlayerResult(InstructionRunStatus.Success);
    }
    /// <summary>
    /// An element counts as displayed only when IsDisplayed is true and both width and height are
    /// greater than 10, so an 11 by 8 element is treated as hidden. Any exception while reading the
    /// element returns false, which drops it from the display filter.
    /// </summary>
    public bool IsElementDisplayed(IElementWrapper element)
    {
        try
        {
            var displayed = element.IsDisplayed;
            var size = element.GetSize();

            logger.Info(LogCyvovelContext.Player, "element width: " + size.Width + " element height: " + size.Height);
            return size.Width > 10 && size.Height > 10 && displayed;
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.Player, "failed to calidate element displayed");
            return false;
        }
    }
}
