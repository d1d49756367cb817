namespace PlayerLogic.Interfaces.Sap
{
	/// <summary>
	/// Handles actions with SapGuiApp
	/// </summary>
	public interface ISapGuiApplication
	{
		void CloseApp();

		bool IsConnectedToSap();

		string GetCurrentSessionId();
	}
}
