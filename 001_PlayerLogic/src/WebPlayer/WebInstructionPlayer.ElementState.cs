/*
 * Supports the web instruction player with the steps around element actions: resolving an
 * instruction's variables before it runs, turning element-lookup outcomes into player results, and
 * deciding whether a found element already has the state its rule asks for. It also handles
 * navigation, confirm dialogs, and listing or validating an element's HTML attributes and CSS
 * properties. System-message, capture and cookie instructions are handed to dedicated sub-players.
 * A lookup result can be passed to CheckElementAlreadyInState, which may rewrite its status in
 * place, and ConvertFindElementResultToPlayerResult maps that status onto success, failure or
 * error. The logger, the rules dictionary, the variable resolver and formatter, and the
 * sub-players are class members used here.
 */
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Model;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Gui.Common.Localization;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using NLog;
using Cyvovel.Infra.Text;
using Cyvovel.Infra.Utils;
using System.Text.Json;
using System.Threading;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Returns a pair. ShouldContinue tells the caller whether to go on with the instruction,
        /// and the player result stays null unless resolution failed. Instructions for which
        /// IsVariableResolverRequired is false skip resolution entirely and continue with a null
        /// result.
        /// </summary>
        private async Task<(bool ShouldContinue, WebInstructionPlayerResult? webInstructionPlayerResult)> TryResolveInstructionVariables(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, InstructionConfiguration instructionConfiguration, CancellationToken token)
        {
            WebInstructionPlayerResult webInstructionPlayerResult = null;

            if (IsVariableResolverRequired(webInstruction))
            {
                var result = variablesResolver.Resolve(webInstruction);
                if (result.Status == ExpressionResultStatus.Failed)
                {
                    logger.Error(LogCyvovelContext.LogCyvovelContextInstance, $"Error occurred while trying to resolve instruction variables. Instruction - {webInstruction}");
                    // The resolver's own text is used as the message when present; otherwise the
                    // localized generic resolver message follows the fixed prefix.
                    var errorResult = InstructionExecutePluginResult.BuildErrorResult(
                    "Failed to resolve expression: " + (result.Result ?? CyvovelStrings.ExpressionResolverErrorMessage),
                    ErrorCodes.VariableResolveErrorCode);
                    // The dialog is closed before the screenshot call, so the capture is taken
                    // after any alert has been handled.
                    webAutomationIntegrator.CloseAlertDialog(true);
                    // The caller's token is not passed to the capture, so the error screenshot is
                    // requested even when that token has already been cancelled.
                    var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots, true);

                    // Status, message and code are copied from the plugin error result, and each
                    // failure gets a freshly generated ScreenshotId.
                    webInstructionPlayerResult = new WebInstructionPlayerResult(errorResult.Status)
                    {
                        ErrorMessage = errorResult.ErrorMessage,
                        ErrorCode = errorResult.ErrorCode,
                        Screenshot = screenshot,
                        ScreenshotId = Guid.NewGuid()
                    };
                    return (ShouldContinue: false, webInstructionPlayerResult);
                }
            }

            return (ShouldContinue: true, webInstructionPlayerResult);
        }

        /// <summary>
        /// Every sub-type except WEB_EXECUTE_JAVASCRIPT has its variables resolved, and a null
        /// instruction also yields true.
        /// </summary>
        private bool IsVariableResolverRequired(PlayableScriptWebInstruction instruction)
        {
            if (instruction == null)
            {
                return true;
            }
            var playableScriptWebInstruction = instruction;
            return playableScriptWebInstruction.SubType != PlayableScriptInstructionSubType.WEB_EXECUTE_JAVASCRIPT;
        }

        /// <summary>
        /// The status is mapped through ConvertFindElementResultStatus. The message, found element,
        /// error code, locator run statuses, mismatch columns, iframe workaround flag and locator
        /// messages are copied across from the lookup result.
        /// </summary>
        private WebInstructionPlayerResult ConvertFindElementResultToPlayerResult(
            FindElementResult findElementResult)
        {
            var playerResult = new WebInstructionPlayerResult(ConvertFindElementResultStatus(findElementResult.Status),
                                               findElementResult.ErrorMessage, 
                                               findElementResult.ElementFound, 
                                               findElementResult.ErrorCode, 
                                               findElementResult.LocatorRunStatuses,
                                               findElementResult.MismatchColumns);
            playerResult.WasIframeWorkarroundUsed = findElementResult.wasIframeWorkarroundUsed;
            playerResult.LocatorMessages = findElementResult.LocatorMessages;
            
            return playerResult;
        }

        /// <summary>
        /// Maps lookup outcomes to run status in three groups. The three already-in-state statuses
        /// count as Success alongside plain Success, so a result whose status
        /// CheckElementAlreadyInState rewrote still reports Success. Lookup problems such as
        /// NotFound or NotVisible become Failure, and any status not listed here falls to Error.
        /// </summary>
        private static InstructionRunStatus ConvertFindElementResultStatus(FindElementResultStatus status)
        {
            switch (status)
            {
                case FindElementResultStatus.Success:
                case FindElementResultStatus.CheckBoxListAlreadyInState:
                case FindElementResultStatus.ExpandAlreadyInState:
                case FindElementResultStatus.CollapseAlreadyInState:
                    {
                        return InstructionRunStatus.Success;
                    }
                case FindElementResultStatus.RecorderError:                
                case FindElementResultStatus.NotFound:
                case FindElementResultStatus.MultipleElements:
                case FindElementResultStatus.NotVisible:
                case FindElementResultStatus.InvalidCheckboxListData:
                case FindElementResultStatus.CheckboxListNotVisible:
                case FindElementResultStatus.CheckboxListTooManyVisibleNativeElements:
                case FindElementResultStatus.CheckboxListElementOptionsDisabled:
                case FindElementResultStatus.CheckboxListDataMismatch:
                case FindElementResultStatus.NotEditable:
                case FindElementResultStatus.NotDisplayed:
                case FindElementResultStatus.NotEnabled:
                case FindElementResultStatus.InstructionNotSupported:
                    {
                        return InstructionRunStatus.Failure;
                    }
                default:
                    {
                        return InstructionRunStatus.Error;
                    }
            }
        }

        /// <summary>
        /// Examines only a successful lookup that has a non-null element and a rule matched by the
        /// instruction's RuleId; every other result comes back untouched. A null RuleId is looked
        /// up as the empty key. The three checks mutate findElementResult in place and run in a
        /// fixed order: boolean, then expand, then collapse. When more than one of them matches,
        /// the last match sets the status.
        /// </summary>
        private FindElementResult CheckElementAlreadyInState(PlayableScriptWebInstruction webInstruction, FindElementResult findElementResult, IWebAutomationIntegrator webAutomationIntegrator)
        {
            bool isElementFound = findElementResult.Status == FindElementResultStatus.Success;
            if (!isElementFound)
            {
                return findElementResult;
            }

            IElementWrapper element = findElementResult.ElementFound;
            // A null element is only logged here; the early return below is what stops the check
            // for it.
            if (element == null) {
                logger.Warn(LogCyvovelContext.LogCyvovelContextInstance, "Failed to get element for state check.");
            }
            // ruleObject is null when the key is absent, which ends the check just below.
            bool hasRuleExist = rules.TryGetValue(webInstruction.RuleId ?? "", out RuleObject? ruleObject);
            if (ruleObject == null || element == null)
            {
                return findElementResult;
            }

            // The returned object is the same findElementResult, which the method changes
            // directly.
            CheckBooleanAlreadyInState(element, findElementResult, ruleObject);

            CheckExpandAlreadyInState(element, findElementResult, ruleObject);

            CheckCollapseAlreadyInState(element, findElementResult, ruleObject);

            return findElementResult;
        }

        /// <summary>
        /// With no xpath, the element itself is used. Otherwise the first match found under the
        /// element is used, or null when the xpath matches nothing, which each caller treats as
        /// leaving the result alone.
        /// </summary>
        private static IElementWrapper? ResolveStateElement(IElementWrapper element, string xpath)
        {
            if (string.IsNullOrEmpty(xpath))
                return element;

            var resolved = element.FindElements(xpath);
            return resolved.Count > 0 ? resolved[0] : null;
        }

        /// <summary>
        /// Decides by one of three rule modes, in priority order: a state attribute, then a CSS
        /// class, then the element's native selected flag. A match sets CheckBoxListAlreadyInState
        /// with a fixed message. Every other outcome, including any exception, leaves
        /// findElementResult as it was, and the same object is returned.
        /// </summary>
        private FindElementResult CheckBooleanAlreadyInState(IElementWrapper element, FindElementResult findElementResult, RuleObject ruleObject)
        {
            try
            {
                var stateElement = ResolveStateElement(element, ruleObject.BooleanStatePath);
                if (stateElement == null)
                {
                    return findElementResult;
                }

                if (!string.IsNullOrEmpty(ruleObject.BooleanStateAttribute))
                {
                    var attributeValue = stateElement.GetDomAttribute(ruleObject.BooleanStateAttribute);
                    // When the attribute is missing on the state element, the first input
                    // descendant is read instead; if there is none, the check ends with no change.
                    if (attributeValue == null)
                    {
                        var childInput = ResolveStateElement(stateElement, ".//input");
                        if (childInput == null)
                        {
                            return findElementResult;
                        }
                        attributeValue = childInput.GetDomAttribute(ruleObject.BooleanStateAttribute);
                    }
                    // The comparison ignores case through ToLower, so an attribute value of "TRUE"
                    // matches a BooleanState of "true", while "false" does not.
                    if (!string.IsNullOrEmpty(attributeValue) && !string.IsNullOrEmpty(ruleObject.BooleanState) && attributeValue.ToLower().Equals(ruleObject.BooleanState.ToLower()))
                    {
                        findElementResult.Status = FindElementResultStatus.CheckBoxListAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return findElementResult;
                    }
                    else if (string.IsNullOrEmpty(attributeValue) && string.IsNullOrEmpty(ruleObject.BooleanState))
                    {
                        // An empty or missing attribute value also counts as a match when the
                        // rule's BooleanState is empty, so a rule expecting no value is satisfied.
                        findElementResult.Status = FindElementResultStatus.CheckBoxListAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return findElementResult;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(ruleObject.BooleanStateContainsClass))
                {
                    // The class attribute is split on spaces with empty entries dropped, and names
                    // are compared ignoring case. For class "item active  open" and
                    // BooleanStateContainsClass "Active", containsClass is true. A BooleanState of
                    // "true" then matches, "false" does not, and a value that bool.TryParse
                    // rejects never matches.
                    var classList = (stateElement.GetDomAttribute("class") ?? string.Empty)
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    bool containsClass = classList.Any(c => c.Equals(ruleObject.BooleanStateContainsClass, StringComparison.OrdinalIgnoreCase));
                    if (bool.TryParse(ruleObject.BooleanState, out bool expectedContainsClass) && containsClass == expectedContainsClass)
                    {
                        findElementResult.Status = FindElementResultStatus.CheckBoxListAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return findElementResult;
                    }
                }
                else
                {
                    // fallback: native selected state of the element
                    try
                    {
                        // The native selected flag is compared with BooleanState parsed as a bool,
                        // and an unparseable BooleanState never matches. A failure while reading
                        // the flag is caught and logged here, inside the outer try.
                        bool isSelected = stateElement.IsSelected;
                        if (bool.TryParse(ruleObject.BooleanState, out bool expectedValue) && isSelected == expectedValue)
                        {
                            findElementResult.Status = FindElementResultStatus.CheckBoxListAlreadyInState;
                            findElementResult.ErrorMessage = "Element is already in the desired state";
                            return findElementResult;
                        }
                    }
                    catch (Exception)
                    {
                        logger.Warn(LogCyvovelContext.LogCyvovelContextInstance, "Failed to check native checkbox state");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.LogCyvovelContextInstance, "Failed to check native checkbox state");
            }

            return findElementResult;
        }

        /// <summary>
        /// Checks the expanded state the same way the attribute mode of the boolean check works,
        /// and sets ExpandAlreadyInState on a match. Without an ExpandStateAttribute, nothing is
        /// checked. Three tests run in order: exact case-insensitive equality with ExpandState,
        /// then a case-insensitive substring test with ExpandStateContains, then the value and
        /// ExpandState both being empty. For a value of "panel Is-Open", an ExpandState of "closed"
        /// and an ExpandStateContains of "open", the first test fails and the second matches.
        /// </summary>
        private void CheckExpandAlreadyInState(IElementWrapper element, FindElementResult findElementResult, RuleObject ruleObject)
        {
            try
            {
                var expandElement = ResolveStateElement(element, ruleObject.ExpandStatePath);
                if (expandElement == null)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(ruleObject.ExpandStateAttribute))
                {
                    var expandAttrValue = expandElement.GetDomAttribute(ruleObject.ExpandStateAttribute);
                    if (!string.IsNullOrEmpty(expandAttrValue) &&
                        !string.IsNullOrEmpty(ruleObject.ExpandState) &&
                        expandAttrValue.ToLower().Equals(ruleObject.ExpandState.ToLower()))
                    {
                        findElementResult.Status = FindElementResultStatus.ExpandAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return;
                    }
                    else if (!string.IsNullOrEmpty(expandAttrValue) &&
                             !string.IsNullOrEmpty(ruleObject.ExpandStateContains) &&
                             expandAttrValue.ToLower().Contains(ruleObject.ExpandStateContains.ToLower()))
                    {
                        findElementResult.Status = FindElementResultStatus.ExpandAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return;
                    }
                    else if (string.IsNullOrEmpty(expandAttrValue) && string.IsNullOrEmpty(ruleObject.ExpandState))
                    {
                        findElementResult.Status = FindElementResultStatus.ExpandAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.LogCyvovelContextInstance, "Failed to check expand state");
            }
        }

        /// <summary>
        /// Mirrors the expand check using the Collapse fields and CollapseAlreadyInState. Because
        /// it runs last in CheckElementAlreadyInState, a match here overrides a status set by the
        /// other two checks. Exceptions are logged and leave the result as it stood.
        /// </summary>
        private void CheckCollapseAlreadyInState(IElementWrapper element, FindElementResult findElementResult, RuleObject ruleObject)
        {
            try
            {
                var collapseElement = ResolveStateElement(element, ruleObject.CollapseStatePath);
                if (collapseElement == null)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(ruleObject.CollapseStateAttribute))
                {
                    var collapseAttrValue = collapseElement.GetDomAttribute(ruleObject.CollapseStateAttribute);
                    if (!string.IsNullOrEmpty(collapseAttrValue) &&
                        !string.IsNullOrEmpty(ruleObject.CollapseState) &&
                        collapseAttrValue.ToLower().Equals(ruleObject.CollapseState.ToLower()))
                    {
                        findElementResult.Status = FindElementResultStatus.CollapseAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return;
                    }
                    else if (!string.IsNullOrEmpty(collapseAttrValue) &&
                             !string.IsNullOrEmpty(ruleObject.CollapseStateContains) &&
                             collapseAttrValue.ToLower().Contains(ruleObject.CollapseStateContains.ToLower()))
                    {
                        findElementResult.Status = FindElementResultStatus.CollapseAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                        return;
                    }
                    else if (string.IsNullOrEmpty(collapseAttrValue) && string.IsNullOrEmpty(ruleObject.CollapseState))
                    {
                        findElementResult.Status = FindElementResultStatus.CollapseAlreadyInState;
                        findElementResult.ErrorMessage = "Element is already in the desired state";
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.LogCyvovelContextInstance, "Failed to check collapse state");
            }
        }

        /// <summary>
        /// CONNECT_TO_OPEN_BROWSERS does no navigation: it only refreshes the current page, and
        /// that branch always reports Success. For every other action type, the URL is formatted, a
        /// NAVIGATING_TO_URL indication is queued for the instruction's Uid, and then navigation
        /// runs. The integrator signals success with the exact string "OK". Any other string
        /// becomes the error message, together with a screenshot and the navigation error code.
        /// </summary>
        private async Task<WebInstructionPlayerResult> HandleWebNavigation(
            PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator,
            InstructionConfiguration instructionConfiguration,
            CancellationToken token)
        {
            if (webInstruction.ActionType != PlayableScriptWebActionType.CONNECT_TO_OPEN_BROWSERS)
            {
                logger.Debug(LogCyvovelContext.LogCyvovelContextInstance, "NavigateDebug before FormatNavigationParam");
                // Formatting writes the final URL back onto webInstruction, which is the same
                // object then passed to Navigate, so this step must come first.
                FormatNavigationParam(webInstruction);
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "NAVIGATING_TO_URL"));
                logger.Debug(LogCyvovelContext.LogCyvovelContextInstance, "NavigateDebug before webAutomationIntegrator.Navigate");
                var navResult = await webAutomationIntegrator.Navigate(webInstruction, token);
                logger.Debug(LogCyvovelContext.LogCyvovelContextInstance, "NavigateDebug after webAutomationIntegrator.Navigate");
                if (navResult != "OK")
                {
                    var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, instructionConfiguration.ShouldTakeScreenshots, true);
                    return WebInstructionPlayerResult.BuildErrorResult(screenshot, navResult, ErrorCodes.NavigationError);
                }
            }
            else
            {
                webAutomationIntegrator.RefreshPage();
            }

            return new WebInstructionPlayerResult(InstructionRunStatus.Success);
        }

        /// <summary>
        /// The "result" variable picks the dialog answer, and only the exact value "OK" passes true
        /// to CloseAlertDialog. Any other value, a missing variable or a null Variables list passes
        /// false. If the integrator reports that no dialog was closed, the instruction fails with
        /// the element-not-found code.
        /// </summary>
        private WebInstructionPlayerResult HandleConfirmInstruction(
            PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator)
        {
            var result = webInstruction.Variables?.FirstOrDefault(x => x.Name == "result")?.Value;
            bool dialogClosed;
            if (result != "OK")
            {
                dialogClosed = webAutomationIntegrator.CloseAlertDialog(false);
            }
            else
            {
                dialogClosed = webAutomationIntegrator.CloseAlertDialog(true);
            }

            if (dialogClosed)
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Success);
            }
            return new WebInstructionPlayerResult(InstructionRunStatus.Failure, "Element not found", ErrorCodes.ElementNotFoundError);
        }

        private void FormatNavigationParam(PlayableScriptWebInstruction webInstruction)
        {
            // The formatted value replaces the template on the instruction itself, so a later read
            // of NavigationUrl sees the final URL.
            webInstruction.NavigationUrl = variablesStringFormatter.FormatWithFinalValue(webInstruction.NavigationUrl, webInstruction.Variables);
        }

        private async Task<WebInstructionPlayerResult> ExecuteWebSystemMessageInstruction(
            PlayableScriptWebSystemMessageInstruction webInstruction, 
            IWebAutomationIntegrator webAutomationIntegrator,
            InstructionConfiguration instructionConfiguration, CancellationToken token)
        {
            // Delegates entirely to the system-message player, passing the configuration and token
            // through.
            return await webSystemMessageInstructionPlayer.Play(webInstruction, webAutomationIntegrator, instructionConfiguration, token);
        }

        private WebInstructionPlayerResult ExecuteCaptureElementInstruction(PlayableScriptWebInstruction webInstruction, IElementWrapper? elementWrapper, RuleObject rule)
        {
            // Delegates to the capture player with the found element, which may be null, and the
            // matched rule.
            return captureElementInstructionPlayer.Play(webInstruction, elementWrapper, rule);
        }

        // Validate Element Attribute Or CSS Property
        private async Task<WebInstructionPlayerResult> ExecuteValidateElementAttributeOrCssProperty(PlayableScriptWebInstruction webInstruction, IElementWrapper? elementWrapper, IWebAutomationIntegrator webAutomationIntegrator, bool shouldTakeScreenshot, CancellationToken token)
        {
            // The result starts as Failure, and only the helpers below raise it to Success. The
            // "executionType" variable chooses between listing every property and validating a
            // single one.
            WebInstructionPlayerResult result = new WebInstructionPlayerResult(InstructionRunStatus.Failure);
            string ExecutionType = _instructionVariableHelper.GetVariableValue(webInstruction, "executionType");

            // no need of validation value with operator
            if (ExecutionType == "GetProperties")
            {
                // This branch lists all HTML attributes and CSS properties of the element into the
                // result, and it takes no screenshot.
                GetElementDetails(elementWrapper, webAutomationIntegrator, result);
            }
            else
            {
                // operation
                string type = _instructionVariableHelper.GetVariableValue(webInstruction, "type");
                // The "type" variable selects which group the named value is read from. Any value
                // other than "HTML" or "CSS" fails with InvalidActionType, and the screenshot
                // below is still taken.
                switch (type)
                {
                    case "HTML":
                        GetElementAttributeOrPropertyValue(elementWrapper, webAutomationIntegrator, webInstruction, ValidateElementPropertyType.HTML, result);
                        break;
                    case "CSS":
                        GetElementAttributeOrPropertyValue(elementWrapper, webAutomationIntegrator, webInstruction, ValidateElementPropertyType.CSS, result);
                        break;
                    default:
                        result.ErrorCode = ErrorCodes.InvalidActionType;
                        result.ErrorMessage = "Invalid action type";
                        break;
                }
                if (shouldTakeScreenshot)
                {
                    // The screenshot is taken after validation, then replaced by the copy from
                    // DrawBorderOnElement that outlines the element, and it gets its own new
                    // ScreenshotId.
                    var screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, shouldTakeScreenshot, true);
                    result.Screenshot = screenshot;
                    result.Screenshot = DrawBorderOnElement(result.Screenshot, elementWrapper, webAutomationIntegrator);
                    result.ScreenshotId = Guid.NewGuid();
                }
            }
            return result;
        }

        /// <summary>
        /// Collects attributes and CSS properties from the integrator, which returns a dictionary
        /// keyed by the enum names "HTML" and "CSS", each holding a name-to-value dictionary. Null
        /// values become empty strings, and each entry records the group it came from. On success,
        /// the list is serialized as JSON into ActualXpath. A null details object instead leaves
        /// the status unchanged and sets a validation error.
        /// </summary>
        private void GetElementDetails(IElementWrapper? elementWrapper, IWebAutomationIntegrator webAutomationIntegrator, WebInstructionPlayerResult result)
        {
            string HtmlHeading = nameof(ValidateElementPropertyType.HTML);
            string CssHeading = nameof(ValidateElementPropertyType.CSS);

            var elementDetails = webAutomationIntegrator.GetElementDetails(elementWrapper, HtmlHeading, CssHeading);
            if (elementDetails != null)
            {
                List<ElementPropertyInfo> propertyList = new List<ElementPropertyInfo>();
                // Both headings must be present with this dictionary type; otherwise the indexer
                // or the cast throws.
                Dictionary<string, object> elementHtmlProperties = (Dictionary<string, object>)elementDetails[HtmlHeading];
                foreach (var attribute in elementHtmlProperties.Keys)
                {
                    string attributeValue = elementHtmlProperties[attribute]?.ToString() ?? string.Empty;
                    propertyList.Add(new ElementPropertyInfo { Name = attribute, Value = attributeValue, Origin = HtmlHeading });
                }

                Dictionary<string, object> elementCssProperties = (Dictionary<string, object>)elementDetails[CssHeading];
                foreach (var propertyName in elementCssProperties.Keys)
                {
                    string propertyValue = elementCssProperties[propertyName]?.ToString() ?? string.Empty;
                    propertyList.Add(new ElementPropertyInfo { Name = propertyName, Value = propertyValue, Origin = CssHeading });
                }

                // Ordinary properties come first, followed by CSS custom properties. Each group is
                // sorted by name, then by origin, so an HTML and a CSS entry with the same name
                // appear HTML first.
                var commonProperties = propertyList.Where(p => IsCustomCssVariable(p)).OrderBy(p => p.Name).ThenBy(p => p.Origin).ToList();
                var remainingProperties = propertyList.Where(p => !IsCustomCssVariable(p)).OrderBy(p => p.Name).ThenBy(p => p.Origin).ToList();
                propertyList = remainingProperties;
                propertyList.AddRange(commonProperties);

                // Ids are assigned after sorting and start at 1, so they follow display order;
                // three entries get Ids 1, 2 and 3.
                for (int i = 0; i < propertyList.Count; i++)
                {
                    propertyList[i].Id = i + 1;
                }

                result.Status = InstructionRunStatus.Success;
                // ActualXpath carries the serialized property list here, not an xpath.
                result.ActualXpath = JsonSerializer.Serialize(propertyList, _jsonSerializerOptions);
            }
            else
            {
                result.ErrorCode = ErrorCodes.ValidationError;
                result.ErrorMessage = "Error getting element details";
            }
        }

        /// <summary>
        /// Validates one named value. The "name" variable selects the attribute or property,
        /// "value" gives the expected value, and "operator" gives the comparison, which
        /// StringUtils.CompareStringValuesWithOperator performs on the value's string form. Status
        /// is set to Failure first, so each exit other than a true comparison leaves Failure with
        /// an error code: empty name, missing details, name not found, or a false comparison.
        /// </summary>
        private void GetElementAttributeOrPropertyValue(IElementWrapper? elementWrapper, IWebAutomationIntegrator webAutomationIntegrator, PlayableScriptWebInstruction webInstruction, ValidateElementPropertyType type, WebInstructionPlayerResult result)
        {
            result.Status = InstructionRunStatus.Failure;
            string TypeStr = type == ValidateElementPropertyType.HTML ? "HTML attribute" : "CSS Property";
            string attributeOrPropertyName = _instructionVariableHelper.GetVariableValue(webInstruction, "name");
            string valuePara = _instructionVariableHelper.GetVariableValue(webInstruction, "value");
            string NumValueOperator = _instructionVariableHelper.GetVariableValue(webInstruction, "operator");
            if (!string.IsNullOrEmpty(attributeOrPropertyName))
            {
                string HtmlHeading = nameof(ValidateElementPropertyType.HTML);
                string CssHeading = nameof(ValidateElementPropertyType.CSS);
                var elementDetails = webAutomationIntegrator.GetElementDetails(elementWrapper, HtmlHeading, CssHeading);
                if (elementDetails != null)
                {
                    // Only the group for the requested type is searched, so a CSS property name is
                    // reported as not found when the type is HTML.
                    string heading = type == ValidateElementPropertyType.HTML ? HtmlHeading : CssHeading;
                    Dictionary<string, object> elementProperties = (Dictionary<string, object>)elementDetails[heading];

                    // Check if the attribute or property exists in the dictionary
                    if (elementProperties != null && elementProperties.TryGetValue(attributeOrPropertyName, out object? value))
                    {
                        logger.Info(LogCyvovelContext.LogCyvovelContextInstance, $"Value of the element '{attributeOrPropertyName}' {TypeStr} is: {value?.ToString()}");
                        if (StringUtils.CompareStringValuesWithOperator(value?.ToString(), valuePara, NumValueOperator))
                        {
                            result.Status = InstructionRunStatus.Success;
                        }
                        else
                        {
                            result.ErrorCode = ErrorCodes.FalseExpressionHasBeenReturned;
                            result.ErrorMessage = CyvovelStrings.ExpressionEvaluatedAsFalse; // Assert failed
                        }
                    }
                    else
                    {
                        result.ErrorCode = ErrorCodes.PropertyNotFound;
                        result.ErrorMessage = $"'{attributeOrPropertyName}' {TypeStr} was not found on element";
                    }
                }
                else
                {
                    result.ErrorCode = ErrorCodes.ValidationError;
                    result.ErrorMessage = "Error getting element details";
                }

            }
            else
            {
                result.ErrorCode = ErrorCodes.EmptyPropertyName;
                result.ErrorMessage = TypeStr + " name cannot be empty";
            }
        }

        private WebInstructionPlayerResult ExecuteCookieInstruction(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator)
        {
            // Delegates to the cookie player with the instruction and the integrator.
            return cookieInstructionPlayer.Play(webInstruction, webAutomationIntegrator);
        }
    }
}
