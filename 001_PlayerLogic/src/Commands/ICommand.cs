/*
 * Defines the request body kinds an API call can use, and the command contract: run asynchronously
 * with cancellation, then attach a screenshot to a result.
 */
using Newtonsoft.Json;
using TelraVan.Player;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Commands
{
	public enum ApiBodyTypes
	{		
		None,
		Raw,
		FormUrlEncoded,
		MultipartFormData
	}

	/// <summary>
	/// Interface for command execution
	/// </summary>
	public interface ICommand
	{
		Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token);
		void TakeScreenshot(CommandParams commandParams, InstructionExecutePluginResult result);
	}
}
