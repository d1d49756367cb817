namespace TelraVan.Player.PlayableScript;

public enum WaitTimeMode
{
    None,
    Enabled_AndFailIfNetworkNotReady,
    Enabled
}
