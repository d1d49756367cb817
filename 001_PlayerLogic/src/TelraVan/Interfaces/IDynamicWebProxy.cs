namespace TelraVan.Interfaces;

public interface IDynamicWebProxy
{
    /// <summary>
    /// Whether the browser connects directly instead of through the system proxy.
    /// </summary>
    bool ShouldBypassProxy { get; }
}
