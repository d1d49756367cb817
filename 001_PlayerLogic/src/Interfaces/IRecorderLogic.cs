using Cyvovel.Infra.Data.Enums;
using TelraVan.Recorder;
using TelraVan.Utils;
using PlayerLogic.Interfaces.Sap;

namespace PlayerLogic.Interfaces
{
	/// <summary>
	/// Wrapper for recording actions within Rule2.0 which initiated within a wrapper
	/// Recorded actions will be passed
	/// </summary>
	public interface IRecorderLogic : ISapRecorderLogic
	{
		/// <summary>
		/// Starts recording session
		/// Strats a thread that listens for user actions
		/// </summary>
		/// <param name="recordApp">name of app to record events for</param>
		/// <param name="dateFormat">date format to use for date recording in the bi app</param>
		/// <param name="useAiAsRecordingFallback">use ai as fallback in script recording</param>
		StartRecordingStatus StartRecord(string recordApp, string dateFormat,
			bool useAiAsRecordingFallback);

		/// <summary>
		/// Stopps the loop that records user actions, sends the recorded actions to the desktopManager and clears the TempQueue and the Actions list
		/// Should always be called before ExpandActionInfo
		/// should be sure that all actions passed the browser and actions queue before calling it
		/// </summary>
		void StopRecord(string recordApp);

		/// <summary>
		/// Init the action queus
		/// </summary>
		void InitQueues();

		/// <summary>
		/// Initialize queues and background threads for enriching web actions
		/// Call this when record is started
		/// </summary>
		void EnsureEnrichmentQueuesInitialized();
		
		/// <summary>
		/// Gets Actions entity queue
		/// </summary>
		/// <returns>WebEntityQueue</returns>
		WebEntityQueue<RecordedAction> GetActionsQueue();

		/// <summary>
		/// Gets TempMessages entity queue
		/// </summary>
		/// <returns>WebEntityQueue</returns>
		WebEntityQueue<string> GetTempMessagesQueue();	

		/// <summary>
		/// Pass event to queue
		/// </summary>
		void PassEventToQueue(RecordedAction webAction);

		/// <summary>
		/// Pass output from bi app in queue
		/// </summary>
		void PassEventToTempQueue(string insideInputControlMessage);

		/// <summary>
		/// Get a state of the browser is closed or not
		/// </summary>
		public WebEntityQueue<bool> BrowserClosed { get; set; }
	}
}
