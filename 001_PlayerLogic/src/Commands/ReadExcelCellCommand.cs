using Microsoft.Extensions.DependencyInjection;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands;

/// <summary>
/// Reads one Excel cell into the script variable named by ParamName.
/// </summary>
public class ReadExcelCellCommand : BaseCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Keeps the instruction's own variable dictionary; a successful read writes the value into it.
    /// </summary>
    public ReadExcelCellCommand(PlayableScriptCommandInstruction instruction, IServiceScopeFactory scopeFactory)
        : base(instruction.CyvovelVariables)
    {
        _scopeFactory = scopeFactory;
    }

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not ReadExcelCellCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid ReadExcelCell command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var excelWrapper = scope.ServiceProvider.GetRequiredService<IExcelWrapper>();

            var openResult = excelWrapper.Open(cmdParams.Path, cmdParams.SheetName, false);
            TokenUtils.ThrowIfCancellationRequested(token);
            if (!openResult.Success)
            {
                return InstructionExecutePluginResult.BuildErrorResult(openResult.ErrorMessage, openResult.ErrorCode);
            }

            var readResult = excelWrapper.ReadCellValue(cmdParams.Cell);
            TokenUtils.ThrowIfCancellationRequested(token);
            if (!readResult.Success)
            {
                return InstructionExecutePluginResult.BuildErrorResult(readResult.ErrorMessage, readResult.ErrorCode);
            }

            var variables = CyvovelVariables ?? new Dictionary<string, string>();
            variables[cmdParams.ParamName] = readResult.Data;
            return new InstructionExecutePluginResult(InstructionRunStatus.Passed)
            {
                CyvovelVariables = variables
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Error(ex, $"Error reading Excel cell {cmdParams.Cell}");
            return await Task.FromResult(InstructionExecutePluginResult.BuildErrorResult("Error reading cell value", ErrorCodes.Unknown));
        }
    }
}
