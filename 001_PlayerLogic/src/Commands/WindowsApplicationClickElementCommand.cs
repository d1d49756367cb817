/*
 * Clicks a named UI element of a given control type inside a window using UI automation, and turns
 * the outcome into a Passed result or an error result. The steps run in order: check the
 * parameters, parse the element type string, wait for the element within the timeout, and only
 * then click it.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra;
using Cyvovel.Infra.Utils.win;
using TelraVan.Player;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
	public class WindowsApplicationClickElementCommand : BaseCommand
	{
		public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
		{
			if (commandParams is not WindowsApplicationClickElementCommandParams cmdParams || cmdParams.HasInvalidParameters)
			{
				return InstructionExecutePluginResult.BuildErrorResult("Invalid WindowsApplicationClickElement command parameters",
					ErrorCodes.WindowsApplicationClickElement_InvalidParameters);
			}

			// Parsing ignores case. An unparsable type fails with the Failed code, not the
			// InvalidParameters code.
			if (!Enum.TryParse<WindowsUiAutomationElementType>(cmdParams.ElementType, true, out var elementType))
			{
				return InstructionExecutePluginResult.BuildErrorResult($"Unsupported element type {cmdParams.ElementType}",
					ErrorCodes.WindowsApplicationClickElement_Failed);
			}

			var (element, error) = await WindowsUiAutomationUtils.WaitForElementInFocusedWindow(cmdParams.WindowTitle,
				cmdParams.ElementName, elementType, cmdParams.TimeoutMs, token);
			if (element != null)
			{
				var (clicked, clickError) = await WindowsUiAutomationUtils.ClickElement(element);
				error = clickError;

				// Check token after click operation
				TokenUtils.ThrowIfCancellationRequested(token);

				if (clicked)
				{
					return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
				}
			}

			// This line runs when the wait found nothing, so error holds the wait's message, or
			// when the click returned false, so error holds the click's message.
			return InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.WindowsApplicationClickElement_Failed);
		}
		
		public WindowsApplicationClickElementCommand()
		{
			
		}
	}
}
