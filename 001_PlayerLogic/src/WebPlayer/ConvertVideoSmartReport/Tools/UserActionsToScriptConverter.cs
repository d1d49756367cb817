using TelraVan.Player.Commands;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Utils;
using PlayerLogic.WebPlayer.WebSelectors;
using CommandSelectorType = PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models.SelectorType;
using ScriptSelectorType = TelraVan.Player.PlayableScript.SelectorType;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools;

/// <summary>
/// Converts the Playwright commands a recorded run executed into playable script instructions:
/// one script step per executed step. Commands that only observe or wait produce no instruction of
/// their own; neither does a command the script player has no counterpart for.
/// </summary>
public static class UserActionsToScriptConverter
{
    private const int InstructionTimeoutSeconds = 30;

    /// <summary>
    /// Set when a command changed the page or waited for it; the next web instruction then waits for
    /// the page's network to settle before it runs, and clears it.
    /// </summary>
    public sealed class PageWaitState
    {
        public bool Pending { get; set; }
    }

    public sealed class Script
    {
        public List<Section> Sections { get; } = new List<Section>();
    }

    public sealed class Section
    {
        public List<PlayableScriptStep> Steps { get; } = new List<PlayableScriptStep>();
    }

    public static Script Convert(ExecutionRecord record, PageWaitState pageWait)
    {
        var section = new Section();
        foreach (var step in record.Steps)
        {
            var scriptStep = new PlayableScriptStep
            {
                Index = section.Steps.Count,
                Activity = new List<PlayableScriptBaseInstruction>()
            };

            foreach (var command in step.Commands)
            {
                foreach (var instruction in ConvertCommand(command))
                {
                    if (instruction is PlayableScriptWebInstruction webInstruction && pageWait.Pending)
                    {
                        if (!webInstruction.WebNavigation)
                        {
                            webInstruction.WaitTimeMode = WaitTimeMode.Enabled;
                        }
                        pageWait.Pending = false;
                    }
                    scriptStep.Activity.Add(instruction);
                }

                if (command.ChangedPage || IsCommand(command, "wait"))
                {
                    pageWait.Pending = true;
                }
            }

            section.Steps.Add(scriptStep);
        }

        var script = new Script();
        script.Sections.Add(section);
        return script;
    }

    private static bool IsCommand(PlaywrightCommand command, string name)
        => string.Equals(command.Command?.Trim(), name, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<PlayableScriptBaseInstruction> ConvertCommand(PlaywrightCommand command)
    {
        var arguments = command.Arguments;
        switch (command.Command?.Trim().ToLowerInvariant())
        {
            case "open":
            case "goto":
                yield return Navigation(command, arguments[0], false);
                break;

            case "tab-new" when arguments.Length > 0:
                yield return Navigation(command, arguments[0], true);
                break;

            case "click":
            case "check":
            case "uncheck":
                yield return ElementInstruction<PlayableScriptWebInstruction>(command, PlayableScriptWebActionType.MouseAction);
                break;

            case "hover":
                yield return ElementInstruction<PlayableScriptWebInstruction>(command, PlayableScriptWebActionType.MouseHover);
                break;

            case "fill":
                var fill = ElementInstruction<PlayableScriptWebInstruction>(command, PlayableScriptWebActionType.PressKey);
                // A fill replaces the field's content, which is how the player plays a paste.
                fill.SendKeys = command.ResolveArgument(1);
                fill.IsPlayAsClipboardPaste = true;
                fill.UsingSensitiveData = command.IsSensitive;
                yield return fill;
                break;

            case "select":
                var select = ElementInstruction<PlayableScriptWebInstruction>(command, PlayableScriptWebActionType.Select);
                select.SelectedValue = arguments[1];
                yield return select;
                break;

            case "press":
                yield return new PlayableScriptWebInstruction
                {
                    Uid = Guid.NewGuid().ToString(),
                    Type = PlayableScriptInstructionType.Web,
                    Enabled = true,
                    DisplayText = DisplayTextOf(command),
                    TimeoutSeconds = InstructionTimeoutSeconds,
                    ActionType = PlayableScriptWebActionType.PressSimpleKey,
                    SubType = PlayableScriptInstructionSubType.Sendkeys,
                    SendKeys = arguments[0],
                    Variables = new List<PlayableScriptVariable> { StringVariable("input", arguments[0]) },
                    Screenshot = command.Screenshot
                };
                break;

            case "capture":
            case "capture-message":
                yield return Capture(command, arguments[1]);
                break;

            case "validate-element":
                yield return Capture(command, arguments[1]);
                foreach (var expression in MessageFormatExpression.Build(arguments[1], arguments[2]))
                {
                    yield return Validation(command, expression);
                }
                break;

            case "validate":
                yield return Validation(command, arguments[0]);
                break;

            case "validate-format":
                foreach (var expression in MessageFormatExpression.Build(arguments[0], arguments[1]))
                {
                    yield return Validation(command, expression);
                }
                break;
        }
    }

    private static PlayableScriptWebInstruction Navigation(PlaywrightCommand command, string url, bool inNewTab)
        => new PlayableScriptWebInstruction
        {
            Uid = Guid.NewGuid().ToString(),
            Type = PlayableScriptInstructionType.Web,
            Enabled = true,
            DisplayText = DisplayTextOf(command),
            TimeoutSeconds = InstructionTimeoutSeconds,
            ActionType = PlayableScriptWebActionType.NavigateURL,
            WebNavigation = true,
            NavigationUrl = url,
            IsOpenInNewTab = inNewTab,
            Variables = new List<PlayableScriptVariable>(),
            Screenshot = command.Screenshot
        };

    private static PlayableScriptWebCaptureElementInstruction Capture(PlaywrightCommand command, string parameterName)
    {
        var capture = ElementInstruction<PlayableScriptWebCaptureElementInstruction>(command, PlayableScriptWebActionType.None);
        capture.CommandType = "CAPTURE_ELEMENT_INTO_PARAM";
        capture.ParameterName = parameterName.Replace("{", string.Empty).Replace("}", string.Empty).Trim();
        capture.DomElementText = command.CapturedValue;
        return capture;
    }

    /// <summary>
    /// The element is located by the selectors recorded for the command's source element, those that
    /// matched exactly the element first.
    /// </summary>
    private static T ElementInstruction<T>(PlaywrightCommand command, PlayableScriptWebActionType actionType)
        where T : PlayableScriptWebInstruction, new()
    {
        var recorded = command.Selectors
            .Where(s => s.Target == TargetType.Source)
            .OrderByDescending(s => s.ElementMatch && s.ElementCount == 1)
            .ToList();
        var absoluteXPath = recorded.FirstOrDefault(s => s.Strategy == "absolute")?.Selector;
        var tagName = !string.IsNullOrEmpty(command.CapturedTagName)
            ? command.CapturedTagName
            : absoluteXPath?.Split('/')[^1].Split('[')[0];

        return new T
        {
            Uid = Guid.NewGuid().ToString(),
            Type = PlayableScriptInstructionType.Web,
            Enabled = true,
            DisplayText = DisplayTextOf(command),
            TimeoutSeconds = InstructionTimeoutSeconds,
            ActionType = actionType,
            Selectors = recorded.Select(s => s.Type == CommandSelectorType.Css
                    ? new WebSelector(ScriptSelectorType.Css, MustBeRunWith.CSS) { Value = s.Selector }
                    : new WebSelector(ScriptSelectorType.XPath, MustBeRunWith.XPath) { Value = s.Selector })
                .ToList(),
            DomElementXpath = absoluteXPath,
            OrigDomElementXpath = absoluteXPath,
            DomElementTagName = tagName,
            DomElementHtml = string.IsNullOrEmpty(tagName) ? string.Empty : $"<{tagName}>",
            Variables = new List<PlayableScriptVariable>(),
            Screenshot = command.Screenshot
        };
    }

    private static PlayableScriptCommandInstruction Validation(PlaywrightCommand command, string expression)
        => new PlayableScriptCommandInstruction
        {
            Uid = Guid.NewGuid().ToString(),
            Enabled = true,
            DisplayText = DisplayTextOf(command),
            TimeoutSeconds = InstructionTimeoutSeconds,
            CommandType = nameof(CommandTypes.ValidateCommand),
            Variables = new List<PlayableScriptVariable>
            {
                new PlayableScriptVariable
                {
                    Name = "Expression",
                    Value = expression,
                    TypeAsEnum = PlayableScriptVariableType.Bool,
                    IsExpression = true
                }
            }
        };

    private static PlayableScriptVariable StringVariable(string name, string value)
        => new PlayableScriptVariable { Name = name, Value = value, TypeAsEnum = PlayableScriptVariableType.String };

    /// <summary>
    /// The command as written; a password stays the placeholder it was planned with.
    /// </summary>
    private static string DisplayTextOf(PlaywrightCommand command)
        => $"{command.Command} {string.Join(" ", command.Arguments)}".Trim();
}
