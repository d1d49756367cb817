/*
 * Plays a recorded system message check: it loads the application's rule file, keeps the message
 * definitions listing the instruction's message type, checks by XPath that each is on the page,
 * then compares its labels' live text with the recorded variables. The first match returns success
 * and passes back its first run of four or more digits as the assigned parameter value. No match,
 * or a caught exception, ends in an error result with an optional screenshot.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using TelraVan.WebRecorder.Context;
using PlayerLogic.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using OpenQA.Selenium.Support.Extensions;
using NLog;
using Cyvovel.Infra;

namespace PlayerLogic.WebPlayer;

public class WebSystemMessageInstructionPlayer : IWebSystemMessageInstructionPlayer
{
    private readonly Logger logger = LogManager.GetCurrentClassLogger();
    


    public async Task<WebInstructionPlayerResult> Play(
        PlayableScriptWebSystemMessageInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        InstructionConfiguration instructionConfiguration,
        CancellationToken token)
    {

        string screenshot;
        try
        {
            List<SystemMessages> systemMessagesForInstruction = GetRelevantSystemMessagesForInstruction(webInstruction);
            foreach (SystemMessages sysMsg in systemMessagesForInstruction)
            {

                var isSystemMessageAppears = await IsSystemMessageAppearsInPlay(sysMsg, webInstruction, webAutomationIntegrator, token);
                if (isSystemMessageAppears)
                {

                    var activeMessage = await CheckAndGetSystemMessageThatAppearsInPlayEqualsToRecordedSystemMessage(sysMsg, webInstruction, webAutomationIntegrator, token);
                    if (activeMessage != null)
                    { 
                        // extract the dynamic number part
                        Regex myRegex = new Regex(@"\d{4,}");
                        var match = myRegex.Match(activeMessage);

                        return new WebInstructionPlayerResult(InstructionRunStatus.RanSuccessfuly)
                        {
                            AssignParameterValue = match.Value
                        };

                    }
                    
                }
            }
            
        }
        catch (Exception ex)
        {
            // Any exception above, cancellation included, is logged and falls through to the error
            // result.
            logger.Error(ex, LogCyvovelContext.Player, "Failed to verify web system message");
        }
        screenshot = await TakeScreenshot(webInstruction, webAutomationIntegrator, token, instructionConfiguration.ShouldTakeScreenshots);
        return WebInstructionPlayerResult.BuildErrorResult(screenshot,
           "Error playing Web System Message", ErrorCodes.SYSTEM_MESSAGE_CHECKED_IS_FAILED_MISSMATCH_TEXT);
    }
        
    
    private List<SystemMessages> GetRelevantSystemMessagesForInstruction(PlayableScriptWebSystemMessageInstruction webInstruction)
    {

        var systemMessagesForInstruction = new List<SystemMessages>();
        var currentRuleFile = GetCurrentConfFile(webInstruction);
        if (currentRuleFile == null)
        {
            return systemMessagesForInstruction;
        }

        if (currentRuleFile.SystemMessages == null)
        {
            return systemMessagesForInstruction;
        }

        // A definition qualifies when any entry of its type list has the instruction's message
        // type; a missing application, rule file or message list gives an empty list.
        return currentRuleFile.SystemMessages.Where(x => x.MessageTypeList.Any(t => t.MessageType == webInstruction.MessageType)).ToList();

    }


    private RulesFile GetCurrentConfFile(PlayableScriptWebSystemMessageInstruction webInstruction)
    {
        if (string.IsNullOrEmpty(webInstruction.Application))
        {
            return null;
        }
        return WebRecorderContext.CurrentContext.RuleFiles[webInstruction.Application];
    }
    
    
    private async Task<bool> IsSystemMessageAppearsInPlay(SystemMessages sysMsg, PlayableScriptWebSystemMessageInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
    {

        // Single needs exactly one type entry for the message type; the earlier filter ensures at
        // least one, and duplicates throw, which Play catches.
        var xpath = sysMsg.XpathMatchExpression + "/" + sysMsg.MessageTypeList.Single(t => t.MessageType == webInstruction.MessageType).MatchXPath;
        var instances = await FindSystemMessageByXPath(xpath, webAutomationIntegrator, token);
        return instances.Count > 0;


    }
    
    
    private async Task<string?> CheckAndGetSystemMessageThatAppearsInPlayEqualsToRecordedSystemMessage(SystemMessages sysMsg, PlayableScriptWebSystemMessageInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
    {

        foreach (LabelPath label in sysMsg.Labels)
        {

            // Dropping "/text()" makes the XPath select the element whose Text is read below.
            string xpath = sysMsg.XpathMatchExpression + "/" + label.ExtractLabelPath.Replace("/text()", "");
            var elements = await FindSystemMessageByXPath(xpath, webAutomationIntegrator, token);
            if (elements.Count == 0)
            {
                // The first label without an element ends this definition with null; later labels
                // are not tried.
                return null;
            }
            
            string currMessageText = elements[0].Text.Replace("\r\n", " ");
            // Exactly one recorded variable must carry the label's name, otherwise Single throws.
            string recordedMessageText = webInstruction.Variables.Single(x => x.Name == label.LabelName).Value;
            string currText = removeDynamicPartFromMessage(currMessageText);
            string recordedText = removeDynamicPartFromMessage(recordedMessageText);
            // Both texts lose their first long digit run before the containment test, so live
            // "Order 123456 saved" matches recorded "Order 987654 saved"; the unmodified live text
            // is returned so Play can extract the number.
            if (currText.Contains(recordedText))
            {
                return currMessageText;
            }
        }
        return null;
    }

    private string removeDynamicPartFromMessage(string message)
    {
        // remove all dynamic number parts 
        Regex myRegex = new Regex(@"\d{4,}");
        var match = myRegex.Match(message);

        // Only the first run is found, but Replace drops every occurrence of that same digit
        // string.
        if (match.Value.Length > 0)
        {
            message = message.Replace(match.Value, "");
        }
        return message;
    }
 
    

    /// <summary>
    /// Returns an empty string when screenshots are off or capture failed or returned nothing;
    /// otherwise the screenshot is also saved locally under the instruction's screenshot id.
    /// </summary>
    private async Task<string> TakeScreenshot(PlayableScriptWebInstruction webInstruction,
        IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token, bool shouldTakeScreenshot)
    {
        if (!shouldTakeScreenshot)
        {
            return string.Empty;
        }
        
        string screenshot = null;
        try
        {
            screenshot = await webAutomationIntegrator.GetScreenshot(token);
        }
        catch (Exception ex)
        {
            logger.Error(ex, LogCyvovelContext.Player, "Error taking screenshot");
        }
        
        // Cancellation is checked after the capture attempt, so a cancelled run throws here even
        // when capture failed and was logged.
        token.ThrowIfCancellationRequested();
        
        if (string.IsNullOrEmpty(screenshot))
        {
            return string.Empty;
        }

        LocalScreenshotsUtil.SaveScreenshotsLocally(screenshot, webInstruction.ScreenshotId.ToString(), "Playback");
        
        return screenshot;
    }
    
    private async Task<IReadOnlyList<IElementWrapper>> FindSystemMessageByXPath(string xpath, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
    {
        var defaultRetVal = Array.Empty<IElementWrapper>();
        if (string.IsNullOrEmpty(xpath)) 
        {
            return defaultRetVal;
        }

        try
        {
            int attempt = 0;
            // Up to five lookups with a 400 ms wait after each miss, about two seconds in all;
            // cancellation propagates, while other exceptions are logged at debug level and
            // treated as not found.
            while (attempt < 5)
            {
                var elements = webAutomationIntegrator.FindElementsByXPath(xpath);

                if (elements != null && elements.Any())
                {
                    return elements;
                }

                attempt++;
                
                await Task.Delay(400, token);

                token.ThrowIfCancellationRequested();
            }
            
            return defaultRetVal;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
                    
            logger.Debug(LogCyvovelContext.Player, $"Could not find a system message by xpath: {xpath} ({ex.GetType().Name})");
            return defaultRetVal;
        }
    }
}
