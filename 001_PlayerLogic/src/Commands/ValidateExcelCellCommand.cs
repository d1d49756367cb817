/*
 * Checks whether one cell of an existing Excel sheet holds an expected value. Each run creates a
 * service scope and resolves an Excel wrapper from it. The wrapper opens the file and sheet, then
 * compares the cell. A failed open or a failed comparison is returned with the wrapper's own
 * message and code. A completed comparison passes on a match, and on a mismatch gives the
 * evaluated-as-false result. Any exception inside the try is logged with the cell and value and
 * becomes a fixed error result.
 */
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Gui.Common.Localization;
using Cyvovel.Infra.Interfaces;
using TelraVan.Player;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Command to Validate Excel cell value.
    /// </summary>
    public class ValidateExcelCellCommand : BaseCommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IServiceScopeFactory _scopeFactory;

        public ValidateExcelCellCommand(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        /// <see cref="BaseCommand.Execute"/>
        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not ValidateExcelCellCommandParams validateExcelCellCmdParams || validateExcelCellCmdParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid ValidateExcelCell command parameters", ErrorCodes.CommandInvalidExcelCellValidate);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            try
            {
                // A fresh scope per run gives each execution its own wrapper, disposed with the
                // scope when the try block exits, including early returns.
                using var scope = _scopeFactory.CreateScope();
                var excelWrapper = scope.ServiceProvider.GetRequiredService<IExcelWrapper>();

                // create: false asks the wrapper to open an existing file only, so a missing file
                // comes back as a failed openResult.
                var openResult = excelWrapper.Open(validateExcelCellCmdParams.Path, validateExcelCellCmdParams.SheetName, create: false);
                TokenUtils.ThrowIfCancellationRequested(token);

                if (!openResult.Success)
                {
                    return InstructionExecutePluginResult.BuildErrorResult(
                        openResult.ErrorMessage,
                        openResult.ErrorCode);
                }

                var validateResult = excelWrapper.ValidateCellValue(
                    validateExcelCellCmdParams.Cell,
                    validateExcelCellCmdParams.Value,
                    validateExcelCellCmdParams.IgnoreCase);

                TokenUtils.ThrowIfCancellationRequested(token);

                // Success only says the comparison ran; Data holds whether the cell matched.
                if (validateResult.Success)
                {
                    return validateResult.Data
                        ? new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                        : InstructionExecutePluginResult.BuildResult(false, CyvovelStrings.ExpressionEvaluatedAsFalse, ErrorCodes.CommandValidateExpressionEvaluatedAsFalse);
                }

                return InstructionExecutePluginResult.BuildErrorResult(
                    validateResult.ErrorMessage,
                    validateResult.ErrorCode);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error validating Excel cell '{validateExcelCellCmdParams.Cell}' value '{validateExcelCellCmdParams.Value}'");
                return await Task.FromResult(InstructionExecutePluginResult.BuildErrorResult("Error validating cell value",
                    ErrorCodes.FailedValidatingCellValueOnExcel));
            }
        }
    }
}
