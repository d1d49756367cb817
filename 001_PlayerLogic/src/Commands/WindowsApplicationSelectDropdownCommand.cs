/*
 * Picks a value in a combobox found by name in a window, and reports Passed only when setting the
 * value succeeds. The element type is fixed to Combobox, so no type string is parsed. The set call
 * is synchronous, and cancellation is checked once it returns.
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
	public class WindowsApplicationSelectDropdownCommand : BaseCommand
	{
		public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
		{
			if (commandParams is not WindowsApplicationSelectDropdownCommandParams winAppSelectDropdownCmdParams || winAppSelectDropdownCmdParams.HasInvalidParameters)
			{
				return InstructionExecutePluginResult.BuildErrorResult("Invalid WindowsApplicationSelectDropdown command parameters",
					ErrorCodes.WindowsApplicationSelectDropdown_InvalidParameters);
			}

			var (element, error) = await WindowsUiAutomationUtils.WaitForElementInFocusedWindow(winAppSelectDropdownCmdParams.WindowTitle,
				winAppSelectDropdownCmdParams.ElementName, WindowsUiAutomationElementType.Combobox, winAppSelectDropdownCmdParams.TimeoutMs, token);
			if (element != null)
			{
				var (setResult, setError) = WindowsUiAutomationUtils.SetComboboxValue(element, winAppSelectDropdownCmdParams.Value);
				error = setError;

				// Check token after set combobox value operation
				TokenUtils.ThrowIfCancellationRequested(token);

				if (setResult)
				{
					return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
				}
			}

			// error is the wait's message when no combobox was found, and the set call's message
			// otherwise.
			return InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.WindowsApplicationSelectDropdown_Failed);
		}
	}
}
