/*
 * Declares the SAP part of the recorder, a single call that closes SAP Logon.
 */
namespace PlayerLogic.Interfaces.Sap
{
	public interface ISapRecorderLogic
	{
		void CloseSapLogon();
    }
}
