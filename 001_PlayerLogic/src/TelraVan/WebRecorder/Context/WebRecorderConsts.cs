namespace TelraVan.WebRecorder.Context;

public static class WebRecorderConsts
{
    /// <summary>
    /// Base address of the download server for browser drivers.
    /// </summary>
    public const string CDN_URL = "http://127.0.0.1:8090";
}
