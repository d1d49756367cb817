// Stands in for SAP GUI for Windows: SAP Logon and its scripting engine, which these machines lack.
// It simulates SAP Logon holding one connection with one open session, addressed by the scripting
// id "/app/con[0]/ses[0]", so that the player's SAP commands can run against it.
using PlayerLogic.Interfaces.Sap;

namespace SapGui;

public class SapGuiStandIn : ISapGuiApplication, ISapRecorderLogic
{
    private const string SessionId = "/app/con[0]/ses[0]";

    private bool _sessionOpen = true;

    /// <summary>
    /// Closes the session; SAP Logon stays open.
    /// </summary>
    public void CloseApp()
    {
        _sessionOpen = false;
    }

    public bool IsConnectedToSap()
    {
        return _sessionOpen;
    }

    /// <summary>
    /// An empty string when no session is open.
    /// </summary>
    public string GetCurrentSessionId()
    {
        return IsConnectedToSap() ? SessionId : string.Empty;
    }

    /// <summary>
    /// Closing SAP Logon ends its connection and session too.
    /// </summary>
    public void CloseSapLogon()
    {
        _sessionOpen = false;
    }
}
