namespace PlayerLogic.WebPlayer.Selenium;

/// <summary>
/// Marker for a driver integrator that physically drives a browser and, as a side benefit,
/// exposes its native DOM access (<see cref="NativeDom"/>). Audio / Generic / HTML playback
/// integrators do not implement this — they have no browser native DOM endpoint.
/// </summary>
public interface INativeDomAwareDriver
{
    /// <summary>
    /// Only integrators that drive a real browser expose this, so a type check for this interface
    /// tells the two kinds apart.
    /// </summary>
    NativeDomScope NativeDom { get; }
}
