namespace PlayerLogic.WebPlayer.Selenium.Models;

/// <summary>
/// The list of known driver versions with their downloads per platform, as the public Chrome
/// for Testing endpoint returns it.
/// </summary>
public class DriversInfo
{
    public List<DriverVersion> Versions { get; set; }

    public class DriverVersion
    {
        public string Version { get; set; }

        public DriverDownloads Downloads { get; set; }
    }

    public class DriverDownloads
    {
        public List<DriverDownload> Chromedriver { get; set; }
    }

    public class DriverDownload
    {
        public string Platform { get; set; }

        public string Url { get; set; }
    }
}
