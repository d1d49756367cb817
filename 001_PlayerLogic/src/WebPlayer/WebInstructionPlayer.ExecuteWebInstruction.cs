/*
 * Plays one recorded web step against a located page element and turns every outcome into a
 * WebInstructionPlayerResult, with an optional screenshot. Capture, retrieve-data and verify steps
 * branch off early to their own handlers. Every other step is checked before it runs: a disabled
 * button fails, and a typing step needs a text-editable element or descendant. Only then is the
 * shared Execute called. Its error text, and any Selenium or other exception, are mapped to error
 * codes and messages. Helpers here draw the element's outline onto base64 screenshots, pull a
 * readable message out of JavaScript errors, and manage frame switching around a step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvovel.Infra.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using WebRecorder.Common.Context;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using Cyvovel.Gui.Common.Localization;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.Log;
using System.Threading;
using Microsoft.Playwright;
using OpenQA.Selenium;
using TelraVan.Interfaces;
using TelraVan.Player;
using TelraVan.Utils;
using TelraVan.WebRecorder.Model;
using Cyvovel.Infra.Data.Enums;
using NLog;
using Microsoft.Extensions.DependencyInjection;
using Point = System.Drawing.Point;
using PlayerLogic.WebPlayer.Playwright;
using PlayerLogic.WebPlayer.Selenium;
using Newtonsoft.Json.Linq;
using OpenQA.Selenium.Support.Events;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Returns early for capture, RETRIEVE_DATA and VERIFY steps. Those paths skip
        /// highlighting, page refresh rules and the checks below. Any other SubType value falls
        /// through to the normal click/type flow.
        /// </summary>
        private async Task<WebInstructionPlayerResult> ExecuteWebInstruction(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, IElementWrapper elementWrapper,
            InstructionConfiguration instructionConfiguration, CancellationToken token)
        {
            // A null RuleId is looked up as the empty key. A step with no matching rule gets a
            // null rule, and every rule-driven branch below checks for that.
            var rule = rules.GetValueOrDefault(webInstruction.RuleId ?? "");
            var screenshotUrlOfFailedInstruction = string.Empty;

            if (webInstruction is PlayableScriptWebCaptureElementInstruction captureInstruction)
            {
                // Capture steps only enqueue the captured value as an indication for listeners.
                // Unlike RETRIEVE_DATA below, they never take a screenshot here.
                var captureResult = (CaptureElementInstructionPlayerResult)ExecuteCaptureElementInstruction(captureInstruction, elementWrapper, rule);
                InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "CAPTURING_VALUE:" + captureResult.CaptureValue));
                return captureResult; 
            }

            if (webInstruction.SubType.HasValue)
            {
                switch (webInstruction.SubType)
                {
                    case PlayableScriptInstructionSubType.RETRIEVE_DATA:
                        var retrieveResult = (CaptureElementInstructionPlayerResult)ExecuteCaptureElementInstruction(webInstruction, elementWrapper, rule);
                        InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "CAPTURING_VALUE:" + retrieveResult.CaptureValue));
                        // The screenshot is forced (shouldTakeScreenshot: true) whenever the local
                        // backdoor or the configuration asks for one. It uses
                        // CancellationToken.None, so a cancelled run still gets its evidence
                        // image.
                        if (TelraVan.Utils.LocalScreenshotsUtil.IsBackdoorOn() || instructionConfiguration.ShouldTakeScreenshots)
                        {
                            retrieveResult.Screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, CancellationToken.None, shouldTakeScreenshot: true);
                            // The border is drawn on the already captured image, so it must run
                            // after TakeScreenshot. For non-Selenium elements the image comes back
                            // unchanged.
                            retrieveResult.Screenshot = DrawBorderOnElement(retrieveResult.Screenshot, elementWrapper, webAutomationIntegrator);
                            retrieveResult.ScreenshotId = Guid.NewGuid();
                        }
                        return retrieveResult;

                    case PlayableScriptInstructionSubType.VERIFY:
                        InstructionIndicationQueue.Enqueue(new InstructionIndication(webInstruction.Uid, "VALIDATING_ATTRIBUTE"));
                        var result = await ExecuteValidateElementAttributeOrCssProperty(webInstruction, elementWrapper, webAutomationIntegrator,
                            instructionConfiguration.ShouldTakeScreenshots, token);
                        return result;
                }
            }

            // Old highlights are cleared before the new one is drawn, so only the current step's
            // element stays marked.
            await ClearHighlights(webInstruction, token);
            if (instructionConfiguration.ShouldHighlightElement)
            {
                HighlightElement(elementWrapper, true, webAutomationIntegrator);
            }

            WebInstructionPlayerResult executeResult = null;

            // A rule with Refresh "before" reloads the page and then waits a fixed 3000 ms for it
            // to settle. Any other Refresh value, or none, skips this.
            if (rule != null && rule.Refresh != null && rule.Refresh == "before")
            {
                webAutomationIntegrator.RefreshPage();
                await Task.Delay(3000);    
            }

            // Copies the rule's confirmation XPath onto the instruction object itself. Later code
            // that reads webInstruction therefore sees the rule's value instead of the recorded
            // one.
            if (rule?.ConfirmElementDisplayXpath != null)
            {
                webInstruction.ConfirmElementDisplayXpath = rule.ConfirmElementDisplayXpath;
            }
            
            try
            {
                // A disabled button is reported as an error without ever calling Execute, so no
                // click is attempted on it.
                if (IsButtonDisabled(elementWrapper))
                {
                    screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, 
                        token: CancellationToken.None);
                    screenshotUrlOfFailedInstruction = this.DrawBorderOnElement(screenshotUrlOfFailedInstruction, elementWrapper, webAutomationIntegrator);
                    // The user-cancellation check for this step runs before the error result is
                    // built, in this branch and in the text-entry branch below.
                    instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
                    executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "The element is disabled.", ErrorCodes.DisabledButton);
                    // The error screenshot is attached and saved under a fresh id only when the
                    // backdoor or the configuration asks for screenshots.
                    if (TelraVan.Utils.LocalScreenshotsUtil.IsBackdoorOn() || instructionConfiguration.ShouldTakeScreenshots)
                    {
                        executeResult.ScreenshotId = Guid.NewGuid();
                        executeResult.Screenshot = screenshotUrlOfFailedInstruction;
                        TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                    }
                    return executeResult;
                }

                // For TYPE steps the element may be swapped, through ref, for an editable
                // descendant. Execute below and the passed result then work on that descendant. If
                // no editable target exists, the step fails before any typing. A null element also
                // lands here and yields the tag text "<>".
                if (IsTextEntry(webInstruction) && !TryResolveTextEditableTarget(ref elementWrapper))
                {
                    screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator,
                        shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, token: CancellationToken.None);
                    screenshotUrlOfFailedInstruction = this.DrawBorderOnElement(screenshotUrlOfFailedInstruction, elementWrapper, webAutomationIntegrator);
                    instructionExecuteManager.CancelExecutionIfUserRequested(webInstruction.Uid);
                    executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction,
                        "The element found is a <" + elementWrapper?.TagName + "> and cannot accept text.",
                        ErrorCodes.ElementCannotHoldText);
                    if (TelraVan.Utils.LocalScreenshotsUtil.IsBackdoorOn() || instructionConfiguration.ShouldTakeScreenshots)
                    {
                        executeResult.ScreenshotId = Guid.NewGuid();
                        executeResult.Screenshot = screenshotUrlOfFailedInstruction;
                        TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                    }
                    return executeResult;
                }

                // Execute returns a tuple of (screenshot, error text). An empty error string means
                // success, and any other text is treated as a failure.
                var result = await Execute(instructionConfiguration.ShouldTakeScreenshots, webInstruction, webAutomationIntegrator, elementWrapper, token);
                screenshotUrlOfFailedInstruction = result.Item1;
                if (result.Item2 != "")
                {
                    WebInstructionPlayerResult failedResult;
                    // The error text is matched on the raw browser message "element click
                    // intercepted". That case is reported as an overlay. Any other text is
                    // reported generically and logged in full.
                    if(result.Item2.IndexOf("element click intercepted") > -1)
                    {
                        failedResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "The element is overlayed, could not be clicked.", ErrorCodes.NotFoundToRetrieveElement);
                    }
                    else
                    {
                        failedResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "Error Clicking Element", ErrorCodes.NotFoundToRetrieveElement);
                        logger.Error(LogCyvovelContext.ExecutableInstruction, "Full Error: " + result.Item2);
                    }
                    if (TelraVan.Utils.LocalScreenshotsUtil.IsBackdoorOn() || instructionConfiguration.ShouldTakeScreenshots)
                    {
                        failedResult.ScreenshotId = Guid.NewGuid();
                        failedResult.Screenshot = screenshotUrlOfFailedInstruction;
                        TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, failedResult.ScreenshotId.ToString(), "Playback");
                    }
                    return failedResult;
                }
                
                executeResult = new WebInstructionPlayerResult(InstructionRunStatus.Passed, elementWrapper);
                // With the backdoor on, the success screenshot is only saved locally under
                // LocalPlaybackScreenshotId and Screenshot stays unset. Only without the backdoor
                // does ShouldTakeScreenshots attach the image to the result.
                if (TelraVan.Utils.LocalScreenshotsUtil.IsBackdoorOn())
                {
                    executeResult.LocalPlaybackScreenshotId = Guid.NewGuid();
                    TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(result.Item1, executeResult.LocalPlaybackScreenshotId.ToString(), "Playback");
                } else if (instructionConfiguration.ShouldTakeScreenshots)
                {
                    executeResult.ScreenshotId = Guid.NewGuid();
                    executeResult.Screenshot = result.Item1;
                }

                // The "after" refresh runs only on this success path. Every failure return above
                // and every catch below skip it.
                if (rule != null && rule.Refresh != null && rule.Refresh == "after")
                {
                    webAutomationIntegrator.RefreshPage();
                    await Task.Delay(3000);
                }

                return executeResult;
            }
            catch (StaleElementReferenceException)
            {
                // Stale element errors are rethrown as they are instead of becoming an error
                // result, so the caller decides how to handle a DOM that changed underneath.
                throw;
            }
            catch (InvalidOperationException invalidOperationException)
            {
                logger.Error(invalidOperationException, LogCyvovelContext.ExecutableInstruction, "Failed to execute Web Instruction: ");
                screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, 
                    token: CancellationToken.None);
                // An InvalidOperationException from the step is reported as a value mismatch with
                // the validation error code.
                executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "No matching value found in the element", 
                    ErrorCodes.ValidationInstructionValueMismatchWithActualValuePlayError);
                TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                return executeResult;
            }
            catch (ElementClickInterceptedException exception)
            {
                logger.Error(exception, LogCyvovelContext.ExecutableInstruction, "Failed to execute Web Instruction: ");
                screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, 
                    token: CancellationToken.None);
                executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "The element is overlayed, could not be clicked.", ErrorCodes.NotFoundToRetrieveElement);
                TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                return executeResult;
            }
            catch(ElementNotInteractableException elementNotInteractableException)
            {
                logger.Error(elementNotInteractableException, LogCyvovelContext.ExecutableInstruction, "Failed to execute Web Instruction: ");
                screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, 
                    token: CancellationToken.None);
                executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "The element is not interactable.", ErrorCodes.NotInteractableElement);
                TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                return executeResult;
            }
            catch(InvalidElementStateException elementStateException)
            {
                logger.Error(elementStateException, "Failed to execute Web Instruction: ");
                screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, 
                    token: CancellationToken.None);
                executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, "The element is in an invalid state.", ErrorCodes.InvalidStateElement);
                TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                return executeResult;
            }
            catch(JavaScriptException jsException)
            {
                screenshotUrlOfFailedInstruction = await TakeScreenshot(webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, 
                    token: CancellationToken.None);
                // The browser's JavaScript error text is reduced to the "value" field of its JSON
                // payload when one can be parsed. Otherwise the full message is used.
                string errorMessage = ExtractErrorMessageFromJavascriptError(jsException.Message);
                executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, errorMessage, ErrorCodes.InvalidStateElement);
                TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                return executeResult;
            }
            catch (Exception exception)
            {
                logger.Error(exception, LogCyvovelContext.ExecutableInstruction, "Failed to execute Web Instruction: ");
                screenshotUrlOfFailedInstruction = await TakeScreenshot(
                    webInstruction, webAutomationIntegrator, shouldTakeScreenshot: instructionConfiguration.ShouldTakeScreenshots, token: CancellationToken.None);
                executeResult = WebInstructionPlayerResult.BuildErrorResult(screenshotUrlOfFailedInstruction, CyvovelStrings.PlayerInstructionRunUnhandledException, ErrorCodes.Failure);
                TelraVan.Utils.LocalScreenshotsUtil.SaveScreenshotsLocally(screenshotUrlOfFailedInstruction, executeResult.ScreenshotId.ToString(), "Playback");
                return executeResult;
            }
        }

        /// <summary>
        /// Outlines the element on a base64 screenshot. It works only for Selenium-backed elements;
        /// any other wrapper gets the image back untouched. Element coordinates are relative to the
        /// element's own frame. Adding the offsets of every enclosing iframe moves them into page
        /// space. For example, an element at (10, 20) inside an iframe at (100, 50) is outlined at
        /// (110, 70).
        /// </summary>
        private string DrawBorderOnElement(string base64Image, IElementWrapper elementWrapper, IWebAutomationIntegrator webAutomationIntegrator)
        {
            SeleniumElementWrapper? seleniumElement = elementWrapper as SeleniumElementWrapper;
            if (seleniumElement == null)
            {
                return base64Image;
            }
            
            IWebElement element = seleniumElement.SeleniumElement;
            var iframeLocations = webAutomationIntegrator.GetIframeLocations();
            logger.Debug(LogCyvovelContext.ExecutableInstruction, $"Trying to draw border on screenshot with element location: ({element.Location.X}, {element.Location.Y})" +
                                                                 $"and iframe locations: [{string.Join(";", iframeLocations.Select(location => $"({location.X}, {location.Y})"))}]");
            try
            {
                // From here on, any decode, drawing or encoding failure is logged and the original
                // image is returned, so a bad image never fails the step.
                byte[] imageBytes = Convert.FromBase64String(base64Image);

                using (var stream = new MemoryStream(imageBytes))
                {
                    using (Bitmap bitmap = new Bitmap(stream))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            int locationX = element.Location.X + iframeLocations.Sum(location => location.X);
                            int locationY =  element.Location.Y + iframeLocations.Sum(location => location.Y);
                            Size size = element.Size;

                            // The pen is 5 pixels wide and yellow. The rectangle has the element's
                            // own width and height, so it does not grow when frame offsets are
                            // added.
                            using (Pen pen = new Pen(Color.Yellow, 5))
                            {
                                Rectangle rectangle = new Rectangle(locationX, locationY, size.Width, size.Height);

                                graphics.DrawRectangle(pen, rectangle);
                            }

                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                // The output is always re-encoded as PNG, whatever format the
                                // input image was in.
                                bitmap.Save(outputStream, ImageFormat.Png);

                                return Convert.ToBase64String(outputStream.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, LogCyvovelContext.ExecutableInstruction, "Failed to draw border on screenshot. Message: " + exception.Message);
                return base64Image;
            }
        }
        
        /// <summary>
        /// Static variant for callers that already know the element's screen rectangle. locationX
        /// and locationY are drawn exactly as passed, with no frame offsets added. Any failure
        /// silently returns the input image.
        /// </summary>
        private static string DrawBorderOnElement(string base64Image, int locationX, int locationY, Size size, IWebAutomationIntegrator webAutomationIntegrator)
        {
            var iframeLocations = webAutomationIntegrator.GetIframeLocations();
            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64Image);

                using (var stream = new MemoryStream(imageBytes))
                {
                    using (Bitmap bitmap = new Bitmap(stream))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            using (Pen pen = new Pen(Color.Yellow, 5))
                            {
                                Rectangle rectangle = new Rectangle(locationX, locationY, size.Width, size.Height);

                                graphics.DrawRectangle(pen, rectangle);
                            }

                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                bitmap.Save(outputStream, ImageFormat.Png);

                                return Convert.ToBase64String(outputStream.ToArray());
                            }
                        }
                    }
                }
            }
            catch
            {
                return base64Image; 
            }
        }
        
        /// <summary>
        /// Extracts the "value" field from a JSON object embedded in a JavaScript error message,
        /// falling back to the whole message. For example, an error whose text is a prefix followed
        /// by {"value":"Boom"} yields Boom.
        /// </summary>
        private string ExtractErrorMessageFromJavascriptError(string message)
        {
            string? result = null;
            try
            {
                // The slice runs from the first '{' to the first '}' after it. A payload with
                // nested objects is therefore cut short, fails to parse, and the catch returns the
                // original message.
                int jsonStartIndex = message.IndexOf('{');
                if (jsonStartIndex >= 0)
                {
                    string jsonPart = message.Substring(jsonStartIndex);
                    int jsonEndIndex = jsonPart.IndexOf('}');
                    if (jsonEndIndex >= 0)
                    {
                        jsonPart = jsonPart.Substring(0, jsonEndIndex + 1);
                    }
                    
                    // If no '}' follows, the whole tail from '{' is parsed. A message with no '{'
                    // at all skips parsing and is returned unchanged.
                    var jsonObject = JObject.Parse(jsonPart);

                    if (jsonObject.TryGetValue("value", out var value))
                    {
                        result = value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing JSON: " + ex.Message);
                // A parse failure is written only to the console, not to the logger, and the raw
                // message is used as the error text.
                return message;
            }
            
            if (result != null)
            {
                return result;
            }
            
            return message;
        }

        /// <summary>
        /// Treats an element as disabled when it is a button carrying any disabled attribute, or
        /// sits inside an ancestor button whose disabled attribute is exactly 'disabled'. A null
        /// element counts as enabled.
        /// </summary>
        private bool IsButtonDisabled(IElementWrapper elementWrapper)
        {
            if (elementWrapper == null)
                return false;

            // The tag name is compared case-sensitively to lowercase "button" and is not
            // lowercased first.
            if (elementWrapper.TagName == "button" && elementWrapper.GetAttribute("disabled") != null)
                return true;

            try
            {
                // Any error while searching for ancestors is swallowed, and the element is then
                // treated as enabled.
                return elementWrapper.FindElements("ancestor::button[@disabled='disabled']").Count > 0;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// True when the instruction writes text into an element (Type).
        /// All other actions take a bare click.
        /// </summary>
        static bool IsTextEntry(PlayableScriptWebInstruction webInstruction)
        {
            // A null instruction counts as not text entry.
            return webInstruction != null && webInstruction.ActionType == PlayableScriptWebActionType.TYPE;
        }

        /// <summary>
        /// Approximates which elements accept typed text, from the element's rendered attributes:
        /// text-type &lt;input&gt; (not one of the non-editable input types), &lt;textarea&gt;,
        /// a text-editable ARIA role, or contenteditable. Unknown / unreadable state returns true
        /// so the instruction proceeds.
        /// </summary>
        static bool IsTextEditable(IElementWrapper elementWrapper)
        {
            // Null is the only input that returns false without reading the element. Any exception
            // while reading tag or attributes returns true instead, so the step goes ahead.
            if (elementWrapper == null)
                return false;

            try
            {
                // The tag is lowercased here, so upper-case tag names still match "textarea" and
                // "input".
                string tagName = elementWrapper.TagName?.ToLowerInvariant();

                if (tagName == "textarea")
                    return true;

                if (tagName == "input")
                {
                    string type = elementWrapper.GetAttribute("type");
                    // An input with no type, or an empty type, counts as text-editable, the same
                    // as a plain text box. Only types listed in NonEditableInputTypes are
                    // rejected.
                    return string.IsNullOrEmpty(type) || !NonEditableInputTypes.Contains(type);
                }

                // Elements that are neither input nor textarea are accepted only through a role
                // listed in TextEditableRoles or a content-editable flag.
                string role = elementWrapper.GetAttribute("role");
                if (!string.IsNullOrEmpty(role) && TextEditableRoles.Contains(role))
                    return true;

                // The element must report the exact string "true". Any other value, including
                // null, means not editable.
                return elementWrapper.GetAttribute("isContentEditable") == "true";
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Tries to re-aim <paramref name="elementWrapper"/> at a displayed text-accepting descendant.
        /// Returns false when the element is not text-editable and has no editable descendant.
        /// </summary>
        bool TryResolveTextEditableTarget(ref IElementWrapper elementWrapper)
        {
            // Keeps the original element whenever it is editable, or when reading it failed
            // (IsTextEditable then returns true). Only a definite "not editable" triggers the
            // descendant search.
            if (IsTextEditable(elementWrapper))
                return true;

            try
            {
                // Searches descendant inputs, textareas and contenteditable elements in document
                // order. It keeps the first one that is both editable and displayed, so hidden
                // fields are skipped.
                IElementWrapper textEditableDescendant = elementWrapper
                    .FindElements(".//input | .//textarea | .//*[@contenteditable='true' or @contenteditable='' or @contenteditable='plaintext-only']")
                    .FirstOrDefault(candidate => IsTextEditable(candidate) && candidate.IsDisplayed);

                if (textEditableDescendant != null)
                {
                    logger.Info(LogCyvovelContext.ExecutableInstruction, $"Text entry target <{elementWrapper.TagName}> is not editable; using its <{textEditableDescendant.TagName}> descendant");
                    // Reassigning the ref parameter replaces the caller's element. From this point
                    // on, the caller types into the descendant instead of the recorded element.
                    elementWrapper = textEditableDescendant;
                    return true;
                }
            }
            catch (Exception exception)
            {
                // A failing search, including one on a null element, is logged at Info level and
                // ends in the false result below.
                logger.Info(LogCyvovelContext.ExecutableInstruction, "Could not look for an editable descendant: " + exception.Message);
            }

            logger.Error(LogCyvovelContext.ExecutableInstruction, "Text entry target <" + elementWrapper?.TagName + "> cannot accept text and holds no editable descendant");
            return false;
        }

        private async Task SwitchToFrame(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
        {
            // Frame switching happens only when the step recorded a frame path. Steps in the top
            // document keep the current browsing context.
            if (!string.IsNullOrEmpty(webInstruction.FrameList))
            {
                // The recorded frame list is split into its separate frame entries before being
                // passed to the integrator, together with the finder chosen for this integrator.
                await webAutomationIntegrator.SwitchToFrame(GetFrames(webInstruction.FrameList), webInstruction, webAutomationIntegrator, FinderFor(webAutomationIntegrator), token);
            }
        }

        private void SwitchToDefaultWebDom(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator)
        {
            // Returns to the top document when the step used frames or embedded documents, so the
            // next step's lookup starts from the main page.
            if (!string.IsNullOrEmpty(webInstruction.FrameList) || 
                (webInstruction.EmbeddedDocumentsList != null && webInstruction.EmbeddedDocumentsList.Any()))
            {
                webAutomationIntegrator.SwitchToDefaultContent();
            }
        }

        private string[] GetFrames(string framesList)
        {
            // Entries are split on the ";#;" separator, and StringSplitOptions.None keeps empty
            // entries. For example, "a;#;;#;b" yields three entries: "a", "" and "b".
            return framesList.Split(new string[] { ";#;" }, StringSplitOptions.None);
        }
    }
}
