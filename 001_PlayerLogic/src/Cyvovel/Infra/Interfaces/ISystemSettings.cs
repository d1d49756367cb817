namespace Cyvovel.Infra.Interfaces;

/// <summary>
/// Formats chosen for the values the player writes.
/// </summary>
public interface ISystemSettings
{
    /// <summary>
    /// .NET date format string, for example "dd/MM/yyyy"; empty means the engine default.
    /// </summary>
    string DateFormat { get; }

    /// <summary>
    /// .NET time format string, for example "HH:mm"; empty means the engine default.
    /// </summary>
    string TimeFormat { get; }
}
