using System.Diagnostics;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Runs a block of SAP GUI Scripting (VBScript) against the SAP session that was current when the step
/// was built. In the block, application, connection and session are already set, and {name} stands for
/// the value of the script variable name.
/// </summary>
public class SapScriptBlockCommand : BaseCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly string _sapSessionId;
    private readonly bool _isConnectedToSap;

    public SapScriptBlockCommand(string sapSessionId, bool isConnectedToSap, IDictionary<string, string> cyvovelVariables)
        : base(cyvovelVariables)
    {
        _sapSessionId = sapSessionId;
        _isConnectedToSap = isConnectedToSap;
    }

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not SapScriptBlockCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid SapScriptBlock command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        if (!_isConnectedToSap)
        {
            return InstructionExecutePluginResult.BuildErrorResult("There is no connection to SAP", ErrorCodes.CommandFailedExecution);
        }

        var script = cmdParams.Script;
        foreach (var variable in CyvovelVariables ?? new Dictionary<string, string>())
        {
            script = script.Replace("{" + variable.Key + "}", variable.Value);
        }

        var scriptPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vbs");
        await File.WriteAllTextAsync(scriptPath,
            "Set SapGuiAuto = GetObject(\"SAPGUI\")\r\n" +
            "Set application = SapGuiAuto.GetScriptingEngine\r\n" +
            $"Set session = application.findById(\"{_sapSessionId}\")\r\n" +
            "Set connection = session.Parent\r\n" +
            script, token);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cscript.exe", ["//NoLogo", scriptPath])
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            });
            var error = await process.StandardError.ReadToEndAsync(token);
            try
            {
                await process.WaitForExitAsync(token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }

            if (process.ExitCode == 0)
            {
                return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
            }

            Logger.Error(LogCyvovelContext.Player, $"SAP script block failed with exit code {process.ExitCode}: {error}");
            return InstructionExecutePluginResult.BuildErrorResult(error.Trim(), ErrorCodes.CommandFailedExecution);
        }
        finally
        {
            File.Delete(scriptPath);
        }
    }
}
