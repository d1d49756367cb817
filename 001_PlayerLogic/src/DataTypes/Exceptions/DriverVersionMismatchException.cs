namespace PlayerLogic.DataTypes.Exceptions;

/// <summary>
/// The web driver found on disk has another major version than the one expected.
/// </summary>
public class DriverVersionMismatchException : Exception
{
    public DriverVersionMismatchException(string message, string expectedVersion, string actualVersion, string driverPath)
        : base(message)
    {
        ExpectedVersion = expectedVersion;
        ActualVersion = actualVersion;
        DriverPath = driverPath;
    }

    public string ExpectedVersion { get; }

    public string ActualVersion { get; }

    public string DriverPath { get; }
}
