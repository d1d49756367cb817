/*
 * Holds the window title, combobox name and value to select for the dropdown command, all starting
 * as empty strings. The timeout and the validity check are inherited from the base parameters.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;

namespace PlayerLogic.Commands
{
	/// <summary>
	/// Parameters for WindowsApplicationSelectDropdown command
	/// </summary>
	public class WindowsApplicationSelectDropdownCommandParams : CommandParams
	{
		public string WindowTitle { get; set; } = string.Empty;

		public string ElementName { get; set; } = string.Empty;

		public string Value { get; set; } = string.Empty;

		public WindowsApplicationSelectDropdownCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
			: base(playParameters, variables)
		{
		}
	}
}
