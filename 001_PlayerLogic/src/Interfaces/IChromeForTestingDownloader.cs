using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.Interfaces
{
	/// <summary>
	/// Downloads Chrome for Testing and reports whether it is available
	/// </summary>
	public interface IChromeForTestingDownloader
	{
		/// <summary>
		/// Call this when IsChromeForTestingAvailable returns false.
		/// </summary>
		Task DownloadLatestChromeForTesting(CancellationToken token);

		bool IsChromeForTestingAvailable();
	}
}
