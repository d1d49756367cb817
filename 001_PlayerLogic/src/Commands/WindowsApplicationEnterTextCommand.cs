/*
 * Types text into whichever control has focus inside a window found by its title, and reports
 * Passed only when the send succeeds. Unlike the click command, it waits for the window itself
 * rather than a named element, so focus inside the window decides where the text lands.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra;
using Cyvovel.Infra.Utils.win;
using TelraVan.Player;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
	public class WindowsApplicationEnterTextCommand : BaseCommand
	{
		public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
		{
			if (commandParams is not WindowsApplicationEnterTextCommandParams winAppEnterTextCmdParams || winAppEnterTextCmdParams.HasInvalidParameters)
			{
				return InstructionExecutePluginResult.BuildErrorResult("Invalid WindowsApplicationEnterText command parameters",
					ErrorCodes.WindowsApplicationEnterText_InvalidParameters);
			}

			var (element, error) = await WindowsUiAutomationUtils.WaitForWindowByName(winAppEnterTextCmdParams.WindowTitle, 
				winAppEnterTextCmdParams.TimeoutMs, token);
			if (element != null)
			{
				TokenUtils.ThrowIfCancellationRequested(token);

				// A null AppendText is read as false, so the text is then sent without the append
				// flag.
				var (result, errorMessage) = await WindowsUiAutomationUtils.SendTextToFocusedControlInWindow(element, 
					winAppEnterTextCmdParams.TextField, winAppEnterTextCmdParams.AppendText ?? false);
						
				error = errorMessage;
				
				// Check token after text input operation
				TokenUtils.ThrowIfCancellationRequested(token);

				if (result)
				{
					return new InstructionExecutePluginResult(InstructionRunStatus.Passed);
				}				
			}

			// error holds the wait's message when no window appeared, and the send's message
			// otherwise.
			return InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.WindowsApplicationEnterText_Failed);
		}
	}
}
