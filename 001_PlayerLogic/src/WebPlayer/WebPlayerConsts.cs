/*
 * Holds shared string constants for the web player: folder and file names for downloaded browser
 * drivers, endpoints for looking up and downloading driver versions, a frame-list delimiter, and
 * version-file names.
 */
namespace PlayerLogic.WebPlayer
{
    public static class WebPlayerConsts
    {
        public const string SELENIUM_DRIVERS_FOLDER = "SeleniumDrivers";

        #region Driver files and folder names
        public const string CHROME_DRIVER_FOLDER_NAME = "ChromeDriver";
        public const string CHROME_DRIVER_EXE_FILE_NAME = "chromedriver.exe";
        /// <summary>
        /// The {0} placeholder is filled by string.Format, so a version string "120" gives
        /// "chromedriver_120.zip"; the Edge zip format works the same way.
        /// </summary>
        public const string CHROME_DRIVER_ZIP_FILE_NAME_FORMAT = "chromedriver_{0}.zip";
        public const string CHROME_BROWSER_PROCESS_NAME = "chrome.exe";
        public const string CHROME_DRIVER_VERSION_URL = "https://googlechromelabs.github.io/chrome-for-testing/LATEST_RELEASE_";
        /// <summary>
        /// The _OBSOLETE endpoints are a second, older lookup and download location kept beside the
        /// current ones. Both version URLs end in an underscore, so they are incomplete until a
        /// suffix is appended.
        /// </summary>
        public const string CHROME_DRIVER_VERSION_URL_OBSOLETE = "https://chromedriver.storage.googleapis.com/LATEST_RELEASE_";
        public const string CHROME_DRIVER_DOWNLOAD_URL = "https://googlechromelabs.github.io/chrome-for-testing/known-good-versions-with-downloads.json";
        public const string CHROME_DRIVER_BASE_DOWNLOAD_URL_OBSOLETE = "https://chromedriver.storage.googleapis.com";

        public const string CHROME_FOR_TESTING_FOLDER_NAME = "ChromeForTesting";
        public const string CHROME_FOR_TESTING_DRIVER_FOLDER_NAME = "ChromeForTestingDriver";
        public const string CHROME_FOR_TESTING_LATEST_URL = "https://googlechromelabs.github.io/chrome-for-testing/last-known-good-versions-with-downloads.json";

        public const string EDGE_DRIVER_FOLDER_NAME = "EdgeDriverTemp";
        public const string EDGE_DRIVER_EXE_FILE_NAME = "MicrosoftWebDriver.exe";
        public const string EDGE_MICROSOFT_EXE_FILE_NAME = "msedgedriver.exe";
        public const string EDGE_DRIVER_ZIP_FILE_NAME_FORMAT = "edgedriver_{0}.zip";
        public const string EDGE_BROWSER_PROCESS_NAME = "msedge.exe";
        public const string EDGE_DRIVER_BASE_DOWNLOAD_URL = "https://msedgedriver.azureedge.net";
        public const string EDGE_DRIVER_MIRROR_DOWNLOAD_URL = "https://msedgedriver.microsoft.com";
        #endregion

        /// <summary>
        /// Multi-character separator used to join frame entries into a single string.
        /// </summary>
        public const string FrameListDelimiter = ";#;";

        public const string CURRENT_VERSION_FILE_NAME = "my_version.txt";
        public const string REMOTE_VERSION_FILE_NAME = "version.txt";
    }
}
