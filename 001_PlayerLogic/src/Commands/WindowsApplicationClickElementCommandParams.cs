/*
 * Holds the window title, element name and element type string that the click command reads. The
 * command parses the type string into an automation element type, and each property starts as an
 * empty string rather than null.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;

namespace PlayerLogic.Commands
{
	/// <summary>
	/// Parameters for WindowsApplicationClickElement command
	/// </summary>
	public class WindowsApplicationClickElementCommandParams : CommandParams
	{
		public string WindowTitle { get; set; } = string.Empty;

		public string ElementName { get; set; } = string.Empty;

		public string ElementType { get; set; } = string.Empty;

		public WindowsApplicationClickElementCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
			: base(playParameters, variables)
		{
		}
	}
}
