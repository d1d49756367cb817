namespace Cyvovel.Infra.Log;

public static class Constants
{
    /// <summary>
    /// Written to the log in place of a sensitive value.
    /// </summary>
    public const string SensitiveString = "******";
}
