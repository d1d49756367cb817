namespace TelraVan.WebRecorder;

public enum WebRecorderBrowserType
{
    AutoIde,
    CDPEdge,
    Chrome,
    Chromium,
    Edge,
    InternetExplorer,
    MicrosoftEdgeChromium,
    TraditionalChrome
}
