using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces
{
	/// <summary>
	/// Responsible for installing selenium web driver files, locally, if they don't already exist, or they are out dated
	/// </summary>
	public interface ISeleniumWebDriversDeployer
	{
		/// <summary>
		/// Each browser driver is initialized separately; IsInitialized reports the combined state.
		/// </summary>
		Task InitSeleniumChromeDriver(CancellationToken token);

		Task InitSeleniumEdgeDriver(CancellationToken token);

		bool IsInitialized();
	}
}
