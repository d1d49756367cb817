namespace TelraVan.Interfaces;

public interface IChromeEventHandlerHelper
{
    bool GetExtensionConnectedToWebSocket();

    /// <summary>
    /// A screenshot of the visible page taken by the browser extension, as a Base64 string.
    /// </summary>
    Task<string> GetScreenshotFromExtension();
}
