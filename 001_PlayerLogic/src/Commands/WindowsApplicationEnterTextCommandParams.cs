/*
 * Carries the window title, the text to enter and the append flag for the enter-text command.
 * AppendText is nullable but starts as false, and the command also reads null as false.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Runtime;
using System.Collections.Generic;

namespace PlayerLogic.Commands
{
	/// <summary>
	/// Parameters for WindowsApplicationEnterText command
	/// </summary>
	public class WindowsApplicationEnterTextCommandParams : CommandParams
	{
		public string WindowTitle { get; set; } = string.Empty;

		public string TextField { get; set; } = string.Empty;

		public bool? AppendText { get; set; }  = false;

		public WindowsApplicationEnterTextCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
			: base(playParameters, variables)
		{
		}
	}
}
