using TelraVan.WebRecorder;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// What it takes to bring a browser up under Playwright, decided without opening one.
///
/// This is the line that separates the engines. The Selenium path loads the extension from
/// disk and waits on its "recorder-initialized flag"; here the extension is never loaded at all.
/// Keeping the decision out of the launching code lets a unit test assert the whole contract -
/// "no extension ever, in every mode" - without starting a browser.
/// </summary>
public sealed class PlaywrightLaunchPlan
{
    // Extracted from the Selenium path so both engines get the same inputs.
    // These are Chromium flags; the engine is Chromium for Edge as well, so they hold for either.
    private static readonly string[] BaseArgs =
    {
        "--disable-infobars",
        "--high-dpi-support=1",
        "--force-device-scale-factor=1",
        BrowserWindowLayout.WindowSizeArgument,
        "--window-position=0,0",
        "--disable-search-engine-choice-screen"
    };

    /// <summary>Playwright's persistent context is the profile, created fresh every run.</summary>
    public bool UseFreshProfile => true;

    /// <summary>False is the whole point of this engine.</summary>
    public bool DeliversExtension => false;

    /// <summary>
    /// The channel to launch. <c>null</c> means Playwright's bundled Chromium build, which is what
    /// the IDE's auto recorder wants (no system Chrome/Edge prerequisite for the CI run that
    /// records). <see cref="WebRecorderBrowserType.Chrome"/> and <see cref="WebRecorderBrowserType.Edge"/>
    /// are the system builds.
    /// </summary>
    public string? Channel { get; }

    /// <summary>The remaining Chromium launch arguments (excludes --load-extension, by design).</summary>
    public IReadOnlyList<string> Args { get; }

    private PlaywrightLaunchPlan(string? channel, IReadOnlyList<string> args)
    {
        Channel = channel;
        Args = args;
    }

    /// <summary>
    /// Chromium only. Internet Explorer has nothing for Playwright to drive - the original recorder
    /// accepts it (WebRecorderBrowserType.InternetExplorer) and existing call sites pass it, so the
    /// failure has to be explicit rather than a silent fall back to another browser.
    /// </summary>
    public static PlaywrightLaunchPlan For(WebRecorderBrowserType browserType,
        bool enableWebpageNotifications = false,
        bool automationMode = false)
    {
        // A new list each call, so the added flags never change the shared BaseArgs.
        List<string> args = new List<string>(BaseArgs);

        if (!enableWebpageNotifications)
        {
            args.Add("--disable-notifications");
        }

        if (automationMode)
        {
            // The port is fixed at 9222, so two plans in automation mode request the same
            // debugging port.
            args.Add($"--remote-debugging-port={9222}");
            // This binds the debugging endpoint to the loopback address only.
            args.Add("--remote-debugging-address=127.0.0.1");
        }

        return new PlaywrightLaunchPlan(ChannelFor(browserType), args);
    }

    /// <summary>
    /// AutoIde and any value not listed map to null, which means bundled Chromium; only
    /// InternetExplorer throws.
    /// </summary>
    private static string? ChannelFor(WebRecorderBrowserType browserType) => browserType switch
    {
        WebRecorderBrowserType.Chrome => "chrome",
        WebRecorderBrowserType.Edge => "msedge",
        WebRecorderBrowserType.AutoIde => null,

        WebRecorderBrowserType.InternetExplorer => throw new NotSupportedException(
            "Internet Explorer is not supported by the Playwright engine. Only Chrome and Edge are supported."),

        _ => null
    };

    /// <summary>
    /// The text shows the channel as "&lt;bundled chromium&gt;" when Channel is null.
    /// </summary>
    public override string ToString() =>
        $"channel={Channel ?? "<bundled chromium>"} freshProfile={UseFreshProfile} " +
        $"extension={DeliversExtension} args=[{string.Join(" ", Args)}]";
}
