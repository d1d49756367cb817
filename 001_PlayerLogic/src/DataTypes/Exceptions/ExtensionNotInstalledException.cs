namespace PlayerLogic.DataTypes.Exceptions;

/// <summary>
/// The browser extension the player needs is not installed and cannot be delivered. The flags
/// describe the browser policies found, so the message shown can name what is missing.
/// </summary>
public class ExtensionNotInstalledException : Exception
{
    public ExtensionNotInstalledException(string message,
        bool chromePolicyPresent = false,
        bool browserSignInForced = false,
        bool userDataFolderExists = false,
        bool hasExtensionForceinstall = false,
        bool hintBiDiInstall = false,
        bool hasBlockAllPolicy = false,
        bool hasAllowlist = false,
        bool hasExtensionInstalled = false) : base(message)
    {
        ChromePolicyPresent = chromePolicyPresent;
        BrowserSignInForced = browserSignInForced;
        UserDataFolderExists = userDataFolderExists;
        HasExtensionForceinstall = hasExtensionForceinstall;
        HintBiDiInstall = hintBiDiInstall;
        HasBlockAllPolicy = hasBlockAllPolicy;
        HasAllowlist = hasAllowlist;
        HasExtensionInstalled = hasExtensionInstalled;
    }

    public bool ChromePolicyPresent { get; }

    public bool BrowserSignInForced { get; }

    public bool UserDataFolderExists { get; }

    public bool HasExtensionForceinstall { get; }

    public bool HintBiDiInstall { get; }

    public bool HasBlockAllPolicy { get; }

    public bool HasAllowlist { get; }

    public bool HasExtensionInstalled { get; }
}
