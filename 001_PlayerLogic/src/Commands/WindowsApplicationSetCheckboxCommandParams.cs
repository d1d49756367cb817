/*
 * Carries the window title, checkbox name and desired checked state for the set-checkbox command.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;

namespace PlayerLogic.Commands
{
	/// <summary>
	/// Parameters for WindowsApplicationSetCheckbox command
	/// </summary>
	public class WindowsApplicationSetCheckboxCommandParams : CommandParams
	{
		public string WindowTitle { get; set; } = string.Empty;

		public string ElementName { get; set; } = string.Empty;

		public WindowsApplicationSetCheckboxCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
			: base(playParameters, variables)
		{
		}

		/// <summary>
		/// Checked starts as false, so a value that is never set asks for the box to be cleared.
		/// </summary>
		public bool Checked { get; set; }
	}
}
