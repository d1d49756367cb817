/*
 * Plays back the web instructions that need no element lookup: delayed screenshots, key sending,
 * closing a tab, running C# code through the automation integrator, and scrolling to a value or
 * edge. It also checks the syntax of navigation URLs and of XPath locators.
 * HandleSimpleInstruction routes on SubType to one Execute method and reports whether it took the
 * instruction. Scrolling moves the driver from the top document into the recorded shadow or frame
 * path, scrolls there through RuleDrivenPreparation, then returns it to the default DOM. The
 * scroll, send-keys and screenshot paths catch exceptions and turn them into error results with an
 * ErrorCodes value.
 */
#region

using System.Text.Json;
using System.Xml.XPath;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using NLog;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.Extensions;
using PlayerLogic.WebPlayer.Selenium;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.win;
using TelraVan;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;

#endregion

namespace PlayerLogic.WebPlayer;

public partial class WebInstructionPlayer
{
    /// <summary>
    /// Dispatches on SubType and returns true with the result for the six listed subtypes.
    /// </summary>
    private async Task<(bool IsHandled, WebInstructionPlayerResult Result)> HandleSimpleInstruction(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration,
        CancellationToken token)
    {
        // Without a SubType no case is tried and the method falls through to the not-handled
        // return.
        if (webInstruction.SubType.HasValue)
            switch (webInstruction.SubType.Value)
            {
                case PlayableScriptInstructionSubType.TakeScreenshot:
                {
                    var res = await ExecuteTakeScreenshot(webInstruction, webAutomationIntegrator, token);
                    return (true, res);
                }
                case PlayableScriptInstructionSubType.Sendkeys:
                {
                    var res = await ExecuteSendKeys(webInstruction, webAutomationIntegrator, token);
                    return (true, res);
                }
                case PlayableScriptInstructionSubType.CloseTabByTitle:
                {
                    var res = await ExecuteCloseTab(webInstruction, webAutomationIntegrator);
                    return (true, res);
                }
                case PlayableScriptInstructionSubType.SeleniumCode:
                {
                    var res = await ExecuteSeleniumCode(webInstruction, webAutomationIntegrator);
                    return (true, res);
                }
                case PlayableScriptInstructionSubType.PlaywrightCode:
                {
                    var res = await ExecutePlaywrightCode(webInstruction, webAutomationIntegrator);
                    return (true, res);
                }
                case PlayableScriptInstructionSubType.ScrollToValue:
                {
                    var res = await ExecuteScrollToValue(webInstruction, webAutomationIntegrator,
                        instructionConfiguration, token);
                    return (true, res);
                }
            }

        // A missing or unlisted subtype tells the caller this handler did not take the
        // instruction, with no result.
        return (false, null);
    }

    /// <summary>
    /// Wraps ScrollToValue and attaches a screenshot to its result, whether the scroll succeeded or
    /// returned an error result.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecuteScrollToValue(
        PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator,
        InstructionConfiguration instructionConfiguration, CancellationToken token)
    {
        var result = await ScrollToValue(webInstruction, webAutomationIntegrator, token);
        // The capture uses CancellationToken.None, so it is not tied to the run's token, and it
        // passes on the configured ShouldTakeScreenshots flag.
        result.Screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator,
            CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots, true);
        // Each scroll result gets a fresh screenshot id.
        result.ScreenshotId = Guid.NewGuid();
        return result;
    }

    /// <summary>
    /// Scrolls so a specific value or position becomes visible. Switches into the recorded
    /// embedded documents or frame first, then scrolls through
    /// <see cref="RuleDrivenPreparation.ScrollToValueAsync"/> /
    /// <see cref="RuleDrivenPreparation.ScrollToEdgeAsync"/>.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ScrollToValue(
        PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator,
        CancellationToken token)
    {
        try
        {
            // A null or empty target type defaults to "text" and a null or empty container type
            // defaults to "element".
            var targetType = string.IsNullOrEmpty(webInstruction.ScrollTargetType) ? "text" : webInstruction.ScrollTargetType;
            var containerType = string.IsNullOrEmpty(webInstruction.ScrollContainerType) ? "element" : webInstruction.ScrollContainerType;
            logger.Info(LogCyvovelContext.WebPlayer,
                $"[ScrollToValue] Executing — scrollbar={containerType}, scroll to={targetType}, target='{webInstruction.ScrollTargetWord ?? webInstruction.ScrollTargetXpath}', container='{webInstruction.ScrollContainerXpath}'");
            // The indication key separates scrolling to an element (text or xpath targets) from
            // plain scrolling (end, beginning or pixels).
            InstructionIndicationQueue.Enqueue(new InstructionIndication(
                webInstruction.Uid,
                targetType is "text" or "xpath" ? "SCROLL.SCROLLING_TO_ELEMENT" : "SCROLL.SCROLLING"));

            // Resetting to the top document first makes the embedded-document path or frame switch
            // start from a known root, not from wherever the driver was left.
            webAutomationIntegrator.SwitchToDefaultContent();
            if (webInstruction.EmbeddedDocumentsList is { Count: > 0 })
            {
                // Recorded embedded documents take priority over the single frame switch; each is
                // copied into a DomData of type, value and XPath.
                var docList = webInstruction.EmbeddedDocumentsList
                    .Select(d => new DomData(d.Type, d.Value, d.XPath)).ToList();
                await webAutomationIntegrator.SwitchToShadowDomAndFrame(
                    docList, new Dictionary<Guid, bool>(), webAutomationIntegrator);
            }
            else
                await SwitchToFrame(webInstruction, webAutomationIntegrator, token);

            var result = await ScrollWithinFrame(webInstruction, webAutomationIntegrator, targetType, containerType, token);
            // Returns the driver to the default DOM whether the scroll succeeded or produced an
            // error result, so the next instruction starts from the top document.
            SwitchToDefaultWebDom(webInstruction, webAutomationIntegrator);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a stopped run ends instead of being reported as a scroll
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.WebPlayer, "[ScrollToValue] Failed");
            // Any other exception becomes an Unknown error result that carries the exception
            // message.
            return WebInstructionPlayerResult.BuildErrorResult(string.Empty, ex.Message, ErrorCodes.Unknown);
        }
    }

    /// <summary>
    /// The in-document half of <see cref="ScrollToValue"/>: the current document already holds the
    /// page and the container.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ScrollWithinFrame(
        PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        string targetType,
        string containerType,
        CancellationToken token)
    {
        // A window scroll container has no dom path and drives the document's own scroll instead.
        var windowScroll = containerType is "windowVertical" or "windowHorizontal";
        // All four values are set by the container type below.
        string containerXpath;
        string handleXpath;
        string trackXpath;
        string direction;
        if (windowScroll)
        {
            // The whole document acts as the container with no handle or track; "windowHorizontal"
            // gives "horizontal" and "windowVertical" gives "vertical".
            containerXpath = "/html";
            handleXpath = null;
            trackXpath = null;
            direction = containerType == "windowHorizontal" ? "horizontal" : "vertical";
        }
        else
        {
            // An element container falls back to the handle XPath when no container XPath was
            // recorded; handle, track and direction come straight from the instruction.
            containerXpath = webInstruction.ScrollContainerXpath ?? webInstruction.ScrollbarHandleXpath;
            handleXpath = webInstruction.ScrollbarHandleXpath;
            trackXpath = webInstruction.ScrollbarTrackXpath;
            direction = webInstruction.ScrollDirection;
        }
        // Only the element path can reach this, because the window path always sets "/html".
        if (string.IsNullOrEmpty(containerXpath))
            return WebInstructionPlayerResult.BuildErrorResult(string.Empty, "No scrollbar was captured", ErrorCodes.Unknown);

        // Edge and pixel targets need no target element; they align an axis and return from inside
        // this block.
        if (targetType is "end" or "beginning" or "pixels")
        {
            // The recorded direction is aligned with the live scrollbar's orientation.
            var axis = RuleDrivenPreparation.AlignDirectionToScrollbar(
                direction, containerXpath, handleXpath, null, null, webAutomationIntegrator);
            if (targetType == "pixels")
            {
                // A null ScrollPixels scrolls by 0. The axis is reduced to a horizontal flag, and
                // a non-null string from ScrollByPixelsAsync is used as the error message.
                var pixelsError = await RuleDrivenPreparation.ScrollByPixelsAsync(containerXpath,
                    RuleDrivenPreparation.IsHorizontalDirection(axis), webInstruction.ScrollPixels ?? 0,
                    webAutomationIntegrator, token);
                return pixelsError == null
                    ? new WebInstructionPlayerResult(InstructionRunStatus.Success)
                    : WebInstructionPlayerResult.BuildErrorResult(string.Empty, pixelsError, ErrorCodes.Unknown);
            }
            // "end" scrolls toward the aligned axis itself and "beginning" toward its reverse; the
            // handle and track XPaths are passed along to the edge scroll.
            var edge = targetType == "end"
                ? axis
                : RuleDrivenPreparation.ReverseDirection(axis);
            var reachedEdge = await RuleDrivenPreparation.ScrollToEdgeAsync(
                containerXpath, edge, webAutomationIntegrator, token, handleXpath, trackXpath);
            return reachedEdge
                ? new WebInstructionPlayerResult(InstructionRunStatus.Success)
                : WebInstructionPlayerResult.BuildErrorResult(
                    string.Empty, $"Could not scroll to the {targetType}", ErrorCodes.Unknown);
        }

        string targetXpath;
        string targetText;
        if (targetType == "xpath")
        {
            // Another element, by XPath — scroll until it is visible.
            targetXpath = webInstruction.ScrollTargetXpath ?? string.Empty;
            targetText = string.Empty;
        }
        else
        {
            // A resolved variable wins over the recorded target text.
            targetXpath = webInstruction.ScrollTargetWordXpathTemplate;
            // Text targets pair the XPath template from ScrollTargetWordXpathTemplate with a text
            // looked up through a variable named "scrollTargetText".
            var targetVar = webInstruction.Variables?.FirstOrDefault(v => v.Name == "scrollTargetText");
            // If that variable is absent or its FinalValue is null, the recorded word is used; a
            // null text is passed on below as an empty string.
            targetText = targetVar?.FinalValue ?? webInstruction.ScrollTargetWord;
            logger.Info(LogCyvovelContext.WebPlayer, $"[ScrollToValue] Looking for the text '{targetText}'");
        }

        // Catches a missing ScrollTargetXpath (coalesced to empty above) and a missing template
        // for text targets.
        if (string.IsNullOrEmpty(targetXpath))
            return WebInstructionPlayerResult.BuildErrorResult(string.Empty, "No element to scroll to", ErrorCodes.Unknown);

        // Re-aligns the direction with the live scrollbar.
        var valueAxis = RuleDrivenPreparation.AlignDirectionToScrollbar(
            direction, containerXpath, handleXpath, targetXpath, targetText, webAutomationIntegrator);
        // Unlike the edge path, alignment here also gets the target XPath and text. The captured
        // scrollbar is resolved, and a null ScrollMaxScrolls allows 30 scrolls per direction; a
        // non-null result means the target was found.
        var valueResult = await RuleDrivenPreparation.ScrollToValueAsync(
            containerXpath, targetXpath, targetText ?? string.Empty, valueAxis, webAutomationIntegrator, token,
            handleXpath, trackXpath, resolveCapturedScrollbar: true,
            maxScrollsPerDirection: webInstruction.ScrollMaxScrolls ?? 30);
        if (valueResult != null)
        {
            logger.Info(LogCyvovelContext.WebPlayer, "[ScrollToValue] Target found after scrolling");
            return new WebInstructionPlayerResult(InstructionRunStatus.Success);
        }
        logger.Info(LogCyvovelContext.WebPlayer, "[ScrollToValue] Target not found after scrolling");
        return WebInstructionPlayerResult.BuildErrorResult(string.Empty, "Scroll target not found", ErrorCodes.Unknown);
    }

    /// <summary>
    /// Reads the "keys" variable as a JSON array of strings, so ["a","b"] yields two keys. A null
    /// or empty value, an empty array, or the JSON literal null (which deserializes to null) gives
    /// InvalidArgument "Invalid keys". Malformed JSON throws and ends in the catch as PlaybackError
    /// "Error sending keys".
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecuteSendKeys(PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
    {
        var res = new WebInstructionPlayerResult(InstructionRunStatus.Success);
        var keysValue = _instructionVariableHelper.GetVariableValue(webInstruction, "keys");
        try
        {
            var keysArray = !string.IsNullOrEmpty(keysValue)
                ? JsonSerializer.Deserialize<string[]>(keysValue)
                : [];
            if (keysArray is { Length: > 0 })
            {
                // Keys go to the main window of the first browser process tracked for this browser
                // type and the current process id; if no process is tracked, the result is
                // NotInitialized.
                var browserProcesses =
                    BrowserProcessTracker.GetTrackedBrowserProcesses(webAutomationIntegrator.BrowserType, Environment.ProcessId);
                if (browserProcesses?.Count > 0)
                {
                    var (success, errorMessage) =
                        await SendKeysToActiveElementOrWindow(keysArray, webAutomationIntegrator,
                            browserProcesses[0].MainWindowHandle, token);
                    if (!success)
                    {
                        res.Status = InstructionRunStatus.Error;
                        res.ErrorCode = ErrorCodes.PlaybackError;
                        res.ErrorMessage = errorMessage;
                    }
                }
                else
                {
                    res.Status = InstructionRunStatus.Error;
                    res.ErrorCode = ErrorCodes.NotInitialized;
                    res.ErrorMessage = "Web automation browser not found";
                }
            }
            else
            {
                res.Status = InstructionRunStatus.Error;
                res.ErrorCode = ErrorCodes.InvalidArgument;
                res.ErrorMessage = "Invalid keys";
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.WebPlayer, res.ErrorMessage);
            res.Status = InstructionRunStatus.Error;
            res.ErrorCode = ErrorCodes.PlaybackError;
            res.ErrorMessage = "Error sending keys";
        }

        return res;
    }

    /// <summary>
    /// Focuses the driver window and then picks between native keystrokes to the window handle and
    /// Selenium keys sent to the active element.
    /// </summary>
    private async Task<(bool Success, string ErrorMessage)> SendKeysToActiveElementOrWindow(string[] keysArray,
        IWebAutomationIntegrator webAutomationIntegrator, IntPtr hWnd, CancellationToken token)
    {
        var errorMessage = string.Empty;
        try
        {
            await webAutomationIntegrator.FocusOnWebDriverWindow(token);
            var hasFocus = (bool)webAutomationIntegrator.ExecuteAndReturnJS("return document.hasFocus();");
            // Native keystrokes are used when the page reports focus or when no key needs
            // Selenium. Only an unfocused page combined with at least one Selenium special key
            // takes the SendKeysToActiveElement route.
            if (hasFocus || !NeedsToSendKeysWithSelenium(keysArray))
                return await WindowsKeyboardUtils.SendKeyShortcutToWindow(hWnd, keysArray, token);
            var keysString = webAutomationIntegrator.ConvertToSeleniumSendKeys(keysArray);
            webAutomationIntegrator.SendKeysToActiveElement(keysString);
            return (true, errorMessage);
        }
        catch (Exception ex)
        {
            errorMessage = "Error sending keys to browser";
            logger.Error(ex, LogCyvovelContext.WebPlayer, errorMessage);
        }

        // Reached only after an exception, with the fixed error message set in the catch.
        return (false, errorMessage);
    }

    private static bool NeedsToSendKeysWithSelenium(string[] keysArray)
    {
        // A key counts as special when its raw form from KeyUtils.GetRawKey is in
        // SeleniumSpecialKeys.
        return keysArray.Any(k => SeleniumSpecialKeys.Contains(KeyUtils.GetRawKey(k)));
    }

    /// <summary>
    /// Switches to the tab the instruction describes and closes it; if SwitchToTab finds no tab,
    /// nothing is closed and the error result uses NoTransactionActive.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecuteCloseTab(PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator)
    {
        var found = await webAutomationIntegrator.SwitchToTab(webInstruction);
        // The tab list is read after switching, so its IsActive flag marks the tab that is closed.
        var browserTabs = webAutomationIntegrator.GetTabs();
        if (found)
        {
            webAutomationIntegrator.CloseCurrentTab();
            // Drops the closed tab, then focuses the first remaining one so the driver is not left
            // on a closed handle.
            browserTabs = browserTabs.Where(t => !t.IsActive);
            // When no other tab is left, the driver is not switched and the result is still
            // Success.
            if (browserTabs.Any())
                webAutomationIntegrator.SwitchToTab(browserTabs.First().Id);
            return new WebInstructionPlayerResult(InstructionRunStatus.Success);
        }

        return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Tab not found",
            ErrorCodes.NoTransactionActive);
    }

    /// <summary>
    /// Runs the "Code" variable as C# through ExecuteCSharpCode together with the instruction's
    /// CyvovelVariables, and on success puts the returned variables into the result. Missing code
    /// and a failed run both use ValueRequired.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecuteSeleniumCode(PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator)
    {
        var code = _instructionVariableHelper.GetVariableValue(webInstruction, "Code");
        if (string.IsNullOrEmpty(code))
        {
            return new WebInstructionPlayerResult(InstructionRunStatus.Error, "No code provided",
                ErrorCodes.ValueRequired);
        }

        var (success, _, errorMessage, vars) =
            await webAutomationIntegrator.ExecuteCSharpCode(code, webInstruction.CyvovelVariables);
        if (!success)
        {
            return new WebInstructionPlayerResult(InstructionRunStatus.Error,
                $"Failed to execute Selenium code: {errorMessage}", ErrorCodes.ValueRequired);
        }

        return new WebInstructionPlayerResult(InstructionRunStatus.Success) { CyvovelVariables = vars };
    }

    /// <summary>
    /// Follows the same flow and uses the same ExecuteCSharpCode call as ExecuteSeleniumCode; only
    /// the messages and the PlaywrightCodeFailed code differ.
    /// </summary>
    private async Task<WebInstructionPlayerResult> ExecutePlaywrightCode(PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator)
    {
        var code = _instructionVariableHelper.GetVariableValue(webInstruction, "Code");
        if (string.IsNullOrEmpty(code))
        {
            return new WebInstructionPlayerResult(InstructionRunStatus.Error, "No code provided",
                ErrorCodes.PlaywrightCodeFailed);
        }

        var (success, _, errorMessage, vars) =
            await webAutomationIntegrator.ExecuteCSharpCode(code, webInstruction.CyvovelVariables);
        if (!success)
        {
            return new WebInstructionPlayerResult(InstructionRunStatus.Error,
                $"Failed to execute Playwright code: {errorMessage}", ErrorCodes.PlaywrightCodeFailed);
        }

        return new WebInstructionPlayerResult(InstructionRunStatus.Success) { CyvovelVariables = vars };
    }

    private async Task<WebInstructionPlayerResult> ExecuteTakeScreenshot(PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
    {
        try
        {
            var sSeconds = _instructionVariableHelper.GetVariableValue(webInstruction, "Seconds");
            // A null "Seconds" value counts as a missing parameter; a non-integer such as "1.5"
            // fails TryParse below instead.
            if (sSeconds == null)
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Error,
                    "TakeScreenshot command is missing the delay (Seconds) parameter",
                    ErrorCodes.MandatoryParametersMissing);
            }

            if (!int.TryParse(sSeconds, out var iSeconds))
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Error,
                    "TakeScreenshot delay must be a whole number of seconds",
                    ErrorCodes.MandatoryParametersMissing);
            }

            // Waits whole seconds, so "3" gives 3000 ms and "0" gives no wait. A negative value
            // such as "-2" makes Task.Delay throw, and cancelling the token also throws here; both
            // end in the catch as a screenshot failure.
            await Task.Delay(iSeconds * 1000, token);
            // Passes true where ExecuteScrollToValue passes the configured ShouldTakeScreenshots
            // value.
            var base64 = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, true, true);
            // A null or empty image gets the same error and code as a thrown exception.
            if (!string.IsNullOrEmpty(base64))
                return new WebInstructionPlayerResult(InstructionRunStatus.Success)
                {
                    Screenshot = base64, ScreenshotId = Guid.NewGuid()
                };
            return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Failed to take screenshot",
                ErrorCodes.OutOfMemory);
        }
        catch (Exception e)
        {
            logger.Error(e, LogCyvovelContext.WebPlayer, "Failed to take screenshot");
            return new WebInstructionPlayerResult(InstructionRunStatus.Error, "Failed to take screenshot",
                ErrorCodes.OutOfMemory);
        }
    }

    /// <summary>
    /// Resolves the instruction's variables first and stops with that result if resolution fails;
    /// after that, only navigation instructions get a further check.
    /// </summary>
    private async
        Task<(bool isValid,
            WebInstructionPlayerResult webInstructionPlayerResult)> ValidateInstructionSyntax(
            PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator,
            InstructionConfiguration instructionConfiguration,
            CancellationToken token)
    {
        var (isValid, webInstructionPlayerResult) =
            await TryResolveInstructionVariables(webInstruction, webAutomationIntegrator, instructionConfiguration, token);
        if(!isValid)
            return new (isValid, webInstructionPlayerResult);

        if (webInstruction.WebNavigation)
        {
            var validUrl = true;
            // Back actions skip the URL check and pass with whatever variable resolution returned.
            if (webInstruction.ActionType != PlayableScriptWebActionType.Back)
            {
                // The URL is checked after it is formatted with the variables' final values.
                validUrl = IsValidUrl(
                    variablesStringFormatter.FormatWithFinalValue(webInstruction.NavigationUrl, webInstruction.Variables));
                if (!validUrl)
                    webInstructionPlayerResult = WebInstructionPlayerResult.BuildErrorResult(string.Empty, "Invalid URL syntax",
                        ErrorCodes.UnAuthorized);
            }

            // A valid URL returns the resolution result unchanged; an invalid one returns false
            // with "Invalid URL syntax" under UnAuthorized.
            return new (validUrl, webInstructionPlayerResult);
        }
        
        // Switch-tab, execute-script and system-message instructions pass once their variables
        // resolve, like the other non-navigation instructions.
        if (webInstruction.IsSwitchTab || webInstruction.IsExecuteScript || webInstruction.IsSystemMessage)
            return new (true, null);

        return new (true, null);
    }

    private static bool IsValidUrl(string url)
    {
        // Only absolute URIs pass; a relative path such as "docs/page" fails TryCreate with
        // UriKind.Absolute, and a scheme other than http, https, ftp or file fails the scheme
        // test.
        var isValidUrl = Uri.TryCreate(url, UriKind.Absolute, out var uriResult) &&
                         (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps ||
                          uriResult.Scheme == Uri.UriSchemeFtp || uriResult.Scheme.ToLower() == "file");
        return isValidUrl;
    }

    /// <summary>
    /// Compiles each enabled selector whose MustBeRunWith is GetValue as an XPath expression.
    /// Returns true when any of them fails to compile or when there are no selectors, with problem
    /// holding the message.
    /// </summary>
    private bool findInvalidLoctors(PlayableScriptWebInstruction webInstruction, out string problem)
    {
        var invalidLoctors = false;
        problem = "";
        // i is the 1-based position among all selectors and counts unchecked ones too, so the
        // reported numbers match list order.
        int i = 1;
        if (webInstruction.Selectors.Count > 0)
        {
            int count = 0;
            foreach (var selector in webInstruction.Selectors)
            {
                if (selector.IsEnabled.GetValueOrDefault() && selector.MustBeRunWith == MustBeRunWith.GetValue)
                {
                    try
                    {
                        XPathExpression.Compile(selector.Value);
                    }
                    catch
                    {
                        invalidLoctors = true;
                        count++;
                        // Failing positions collect with a trailing comma, for example "2,5,".
                        problem = problem + i + ",";
                    }
                }
                i++;
            }
            // One failure gives "Locator number 2 is invalid"; several, after the trailing comma
            // is stripped, give "Locators number: 2,5 are invalid". With no failures, problem
            // stays empty and the method returns false.
            if (count == 1)
            {
                problem = problem.Substring(0, problem.Length - 1);
                problem = "Locator number " + problem + " is invalid";
            }
            if (count > 1)
            {
                problem = problem.Substring(0, problem.Length - 1);
                problem = "Locators number: " + problem + " are invalid";
            }
        }
        else
        {
            // An empty selector list counts as invalid.
            invalidLoctors = true;
            problem = "No locators";
        }
        return invalidLoctors;
    }
}
