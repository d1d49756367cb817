/*
 * Holds the target window title and the keys as a JSON string array, which the send-keys command
 * deserializes. Both start empty, and the command rejects empty Keys.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;

namespace PlayerLogic.Commands
{
	/// <summary>
	/// Parameters for WindowsApplicationSendKeys command
	/// </summary>
	public class WindowsApplicationSendKeysCommandParams : CommandParams
	{
		public string WindowTitle { get; set; } = string.Empty;

		public string Keys { get; set; } = string.Empty;

		public WindowsApplicationSendKeysCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
			: base(playParameters, variables)
		{
		}
	}
}
