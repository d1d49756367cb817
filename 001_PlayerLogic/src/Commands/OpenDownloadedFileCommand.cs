using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

/// <summary>
/// Opens the newest downloaded file of Folder (the user's Downloads folder when empty) in its default
/// program, and stores its full path in the script variable named by ParamName when one is given.
/// </summary>
public class OpenDownloadedFileCommand : BaseCommand
{
    /// <summary>
    /// Extension of a browser download still in progress.
    /// </summary>
    private const string PartialDownloadExtension = ".crdownload";

    public OpenDownloadedFileCommand(PlayableScriptCommandInstruction instruction)
        : base(instruction.CyvovelVariables)
    {
    }

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not OpenDownloadedFileCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid OpenDownloadedFile command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        var folder = string.IsNullOrEmpty(cmdParams.Folder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            : cmdParams.Folder;
        var file = Directory.Exists(folder)
            ? new DirectoryInfo(folder).GetFiles()
                .Where(f => !f.Extension.Equals(PartialDownloadExtension, StringComparison.OrdinalIgnoreCase))
                .MaxBy(f => f.LastWriteTimeUtc)
            : null;
        if (file == null)
        {
            return InstructionExecutePluginResult.BuildErrorResult($"No downloaded file found in '{folder}'", ErrorCodes.CommandFailedExecution);
        }

        var openError = OpenInDefaultProgram(file.FullName, "Error opening downloaded file");
        if (openError != null)
        {
            return openError;
        }

        var result = new InstructionExecutePluginResult(InstructionRunStatus.Passed);
        if (!string.IsNullOrEmpty(cmdParams.ParamName))
        {
            var variables = CyvovelVariables ?? new Dictionary<string, string>();
            variables[cmdParams.ParamName] = file.FullName;
            result.CyvovelVariables = variables;
        }

        return await Task.FromResult(result);
    }
}
