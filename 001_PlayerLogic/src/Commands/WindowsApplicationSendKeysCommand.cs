/*
 * Sends a key shortcut to a window found by its title, with the keys passed in as a JSON array of
 * strings. After the window appears and cancellation is checked, the keys are deserialized, the
 * native window handle is taken from the element, and the shortcut is sent to that handle. Each
 * point of failure returns its own error: a failed wait, an empty key list, a zero handle or a
 * failed send.
 */
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra;
using Cyvovel.Infra.Utils.win;
using TelraVan.Player;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
	public class WindowsApplicationSendKeysCommand : BaseCommand
	{
		public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
		{
			// A null or empty Keys string is rejected here, before any wait, with the
			// InvalidParameters code.
			if (commandParams is not WindowsApplicationSendKeysCommandParams winAppSendKeysCmdParams || winAppSendKeysCmdParams.HasInvalidParameters ||
				string.IsNullOrEmpty(winAppSendKeysCmdParams.Keys))
			{
				return InstructionExecutePluginResult.BuildErrorResult("Invalid WindowsApplicationSendKeys command parameters",
					ErrorCodes.WindowsApplicationSendKeys_InvalidParameters);
			}

			var (element, error) = await WindowsUiAutomationUtils.WaitForWindowByName(winAppSendKeysCmdParams.WindowTitle, 
				winAppSendKeysCmdParams.TimeoutMs, token);
			if (element != null)
			{
				// Check token after wait operation
				TokenUtils.ThrowIfCancellationRequested(token);

				// For example, the JSON text [] yields an empty array and the JSON literal null
				// yields null, and both end in the "Invalid keys" result.
				var keys = JsonSerializer.Deserialize<string[]>(winAppSendKeysCmdParams.Keys);
				if (keys != null && keys.Length > 0)
				{
					var hwnd = WindowsUiAutomationUtils.GetWindowHandle(element);
					if (hwnd != IntPtr.Zero)
					{
						var (result, errorMessage) = await WindowsKeyboardUtils.SendKeyShortcutToWindow(hwnd, keys, token, false);
						error = errorMessage;

						// Check token after key sending operation
						TokenUtils.ThrowIfCancellationRequested(token);

						return result
							? new InstructionExecutePluginResult(InstructionRunStatus.Passed)
							: InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.WindowsApplicationSendKeys_Failed);
					}
					else
					{
						return InstructionExecutePluginResult.BuildErrorResult("Window not found", ErrorCodes.WindowsApplicationSendKeys_Failed);
					}
				}
				else
				{
					return InstructionExecutePluginResult.BuildErrorResult("Invalid keys", ErrorCodes.WindowsApplicationSendKeys_InvalidParameters);
				}
			}
			else
			{
				return InstructionExecutePluginResult.BuildErrorResult(error, ErrorCodes.WindowsApplicationSendKeys_Failed);
			}
		}
	}
}
