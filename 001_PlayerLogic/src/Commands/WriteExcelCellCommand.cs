/*
 * Writes a value into one cell of a sheet in an Excel workbook, through an IExcelWrapper taken
 * from a fresh dependency-injection scope. The steps are: validate, open the file and sheet, write
 * the cell, and map each step's Success flag, message and code onto the run result. Any exception
 * from these steps is logged with the cell and value, and becomes a generic error with the Unknown
 * code.
 */
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra;
using TelraVan.Player;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands;

public class WriteExcelCellCommand : BaseCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly IServiceScopeFactory _scopeFactory;

    public WriteExcelCellCommand(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }
    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not WriteExcelCellCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid WriteExcelCell command parameters", ErrorCodes.WriteExcelCell_InvalidParameters);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        try
        {
            // Create a new scope to resolve scoped services
            using var scope = _scopeFactory.CreateScope();
            var excelWrapper = scope.ServiceProvider.GetRequiredService<IExcelWrapper>();

            var openResult = excelWrapper.Open(cmdParams.Path, cmdParams.SheetName, false);

            TokenUtils.ThrowIfCancellationRequested(token);

            if (!openResult.Success)
            {
                // An open failure keeps the wrapper's own message and error code rather than a
                // command-specific code.
                return InstructionExecutePluginResult.BuildErrorResult(openResult.ErrorMessage, openResult.ErrorCode);
            }

            var writeResult = excelWrapper.WriteCellValue(cmdParams.Cell, cmdParams.Value);

            // Check token after Excel operation
            TokenUtils.ThrowIfCancellationRequested(token);

            return writeResult.Success
                ? new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                : InstructionExecutePluginResult.BuildErrorResult(writeResult.ErrorMessage, writeResult.ErrorCode);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"Error writing Excel cell {cmdParams.Cell} value '{cmdParams.Value}'");
            return await Task.FromResult(InstructionExecutePluginResult.BuildErrorResult("Error writing cell value", ErrorCodes.Unknown));
        }
    }
}
