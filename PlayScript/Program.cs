using Cyvovel.Infra.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PlayerLogic.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;

namespace PlayScript;

/// <summary>
/// PlayScript &lt;script.json&gt;: plays the instructions of a script file in order and prints one line
/// for each: its number, status, and actual value or error.
/// </summary>
public static class Program
{
    private static readonly InstructionRunStatus[] FailedStatuses =
    {
        InstructionRunStatus.Error, InstructionRunStatus.Failed, InstructionRunStatus.Failure,
        InstructionRunStatus.Blocked, InstructionRunStatus.NeedsUserAction
    };

    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: PlayScript <script.json> [settings.json]");
            return 1;
        }

        return await Play(args[0], Console.Out, CancellationToken.None, args.ElementAtOrDefault(1)) ? 0 : 1;
    }

    /// <summary>
    /// Plays the script file with the program's composition, with the settings file given or the one
    /// beside the program; true when every instruction passed.
    /// </summary>
    public static async Task<bool> Play(string scriptPath, TextWriter output, CancellationToken token, string settingsPath = null)
    {
        var instructions = ReadScript(scriptPath);
        await using var services = Composition.Build(settingsPath);
        var runner = services.GetRequiredService<IPlayRunner>();
        var pluginTypes = new HashSet<PlayableScriptPluginType>(Enum.GetValues<PlayableScriptPluginType>());
        await runner.Init(pluginTypes, token);
        try
        {
            return await Play(services, instructions, output, token);
        }
        finally
        {
            runner.PostScript(pluginTypes);
        }
    }

    /// <summary>
    /// Plays the script file's instructions with the services given, which stay as they are after it
    /// (a browser stays open for the next script); true when every instruction passed.
    /// </summary>
    public static Task<bool> Play(IServiceProvider services, string scriptPath, TextWriter output, CancellationToken token)
    {
        return Play(services, ReadScript(scriptPath), output, token);
    }

    private static async Task<bool> Play(IServiceProvider services, List<PlayableScriptBaseInstruction> instructions, TextWriter output, CancellationToken token)
    {
        var instructionPlayer = services.GetRequiredService<IInstructionPlayer>();
        var variables = new Dictionary<string, string>();
        var allPassed = true;
        for (var index = 0; index < instructions.Count; index++)
        {
            var instruction = instructions[index];
            AddVariables(variables, instruction.CyvovelVariables);
            instruction.CyvovelVariables = variables;
            InstructionExecutePluginResult result;
            try
            {
                result = (await instructionPlayer.Play(instruction, token)).ExecutionResult;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // An instruction that throws is an error of its own; the script plays on.
                result = InstructionExecutePluginResult.BuildErrorResult(exception.Message.Split('\n')[0].Trim());
            }

            AddVariables(variables, result.CyvovelVariables);
            var passed = !FailedStatuses.Contains(result.Status);
            allPassed &= passed;
            output.WriteLine((passed
                ? $"{instruction.Number} {result.Status} {result.ActualValue}".TrimEnd()
                : $"{instruction.Number} {result.Status} {result.ErrorMessage?.Split('\n')[0]}".TrimEnd()) + SavedScreenshot(result));
            if (result.SkipNextInstruction && ++index < instructions.Count)
            {
                output.WriteLine($"{instructions[index].Number} Skipped");
            }
        }

        return allPassed;
    }

    /// <summary>
    /// A result's screenshot is saved as the player saves its own, to Screenshots/Playback/&lt;ScreenshotId&gt;.png
    /// beside the program; the line names the file.
    /// </summary>
    private static string SavedScreenshot(InstructionExecutePluginResult result)
    {
        if (string.IsNullOrEmpty(result.Screenshot))
        {
            return string.Empty;
        }

        return " Screenshot: " + LocalScreenshotsUtil.SaveScreenshotsLocally(result.Screenshot, (result.ScreenshotId ?? Guid.NewGuid()).ToString(), "Playback");
    }

    /// <summary>
    /// A command may hand back the run's own variables, so they are copied before they are added.
    /// </summary>
    private static void AddVariables(IDictionary<string, string> variables, IDictionary<string, string> added)
    {
        foreach (var variable in added?.ToList() ?? new List<KeyValuePair<string, string>>())
        {
            variables[variable.Key] = variable.Value;
        }
    }

    /// <summary>
    /// A script file is a JSON array of instructions; each instruction's "Kind" names its class:
    /// Command, Web, WebCaptureElement or WebSystemMessage. Instructions without a number are
    /// numbered by their place, those without a uid get a new one, and
    /// those without variables an empty list.
    /// </summary>
    private static List<PlayableScriptBaseInstruction> ReadScript(string scriptPath)
    {
        var instructions = new List<PlayableScriptBaseInstruction>();
        foreach (JObject item in JArray.Parse(File.ReadAllText(scriptPath)))
        {
            var type = typeof(PlayableScriptBaseInstruction).Assembly.GetType($"TelraVan.Player.PlayableScript.PlayableScript{item["Kind"]}Instruction", true);
            var instruction = (PlayableScriptBaseInstruction)item.ToObject(type);
            instruction.Number = instruction.Number == 0 ? instructions.Count + 1 : instruction.Number;
            instruction.Uid ??= Guid.NewGuid().ToString();
            instruction.Variables ??= new List<PlayableScriptVariable>();
            instructions.Add(instruction);
        }

        return instructions;
    }
}
