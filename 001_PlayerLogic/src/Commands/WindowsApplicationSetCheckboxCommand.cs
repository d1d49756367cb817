/*
 * Sets a checkbox found by name in a window to the requested checked state, and reports Passed
 * when setting succeeds. It follows the same wait-then-act order as the dropdown command, with the
 * element type fixed to Checkbox and cancellation checked after the synchronous set call.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra;
using Cyvovel.Infra.Utils.win;
using TelraVan.Player;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
	public class WindowsApplicationSetCheckboxCommand : BaseCommand
	{
		public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
		{
			if (commandParams is not WindowsApplicationSetCheckboxCommandParams winAppSetCheckboxCmdParams || winAppSetCheckboxCmdParams.HasInvalidParameters)
			{
				return InstructionExecutePluginResult.BuildErrorResult("Invalid WindowsApplicationSetCheckbox command parameters",
					ErrorCodes.WindowsApplicationSetCheckbox_InvalidParameters);
			}

			var (element, error) = await WindowsUiAutomationUtils.WaitForElementInFocusedWindow(winAppSetCheckboxCmdParams.WindowTitle,
				winAppSetCheckboxCmdParams.ElementName, WindowsUiAutomationElementType.Checkbox, winAppSetCheckboxCmdParams.TimeoutMs, token);
			if (element != null)
			{
				var (setResult, setError) = WindowsUiAutomationUtils.SetCheckboxValue(element, winAppSetCheckboxCmdParams.Checked);
				error = setError;

				// Check token after set checkbox value operation
				TokenUtils.ThrowIfCancellationRequested(token);

				if (setResult)
				{
					return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
				}
			}

			// error carries the wait's message when no checkbox was found, and the set call's
			// message otherwise.
			return InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.WindowsApplicationSetCheckbox_Failed);
		}
	}
}
