using Microsoft.Playwright;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools;

public partial class BrowserScriptTool
{
    /// <summary>
    /// Reads a page element without acting on it: <c>capture</c> (selector, parameter name) records
    /// the element's value, and <c>validate-element</c> (selector, parameter name, expected value)
    /// records it and checks it against the expected value. A <c>capture</c> that names a recorded
    /// page message takes the message instead of searching the page. The value, the tag name and the
    /// selector candidates are recorded on the command.
    /// </summary>
    private async Task<(bool, string)> HandleReadElementCommandAsync(PlaywrightCommand command, int minArguments)
    {
        if (command.Arguments.Length < minArguments)
        {
            return (false, $"Command {command.Command} requires at least {minArguments} arguments but received {command.Arguments.Length}");
        }

        if (IsCapture(command) && TryCaptureRecordedMessage(command, out var message))
        {
            command.Screenshot = await CaptureScreenshotAsync();
            logger.Info($"{command.Command} took '{message!.Text}' from recorded page message {message.Id}");
            return (true, string.Empty);
        }

        var locator = aex.Page.Locator(command.Arguments[0]);
        await SetCheckSelectorDataAsync(command);
        var value = await ReadElementValueAsync(locator);
        command.CapturedValue = value;
        command.CapturedTagName = await locator.EvaluateAsync<string>(
            "e => e.tagName.toLowerCase()", null, new LocatorEvaluateOptions { Timeout = ReadElementTimeoutMs });
        command.Screenshot = await CaptureScreenshotAsync();

        if (!IsCapture(command) && !string.Equals(Normalize(value), Normalize(command.ResolveArgument(2)), StringComparison.Ordinal))
        {
            return (false, $"Command {command.Command}: the element shows '{value}', not the expected '{command.Arguments[2]}'");
        }

        logger.Info($"{command.Command} read '{value}' from {command.Arguments[0]}");
        return (true, string.Empty);
    }
}
