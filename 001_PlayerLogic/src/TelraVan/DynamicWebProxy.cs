using TelraVan.Interfaces;

namespace TelraVan;

/// <summary>
/// Looks at the system proxy each time: without a proxy for web addresses the browser connects
/// directly instead of looking for one.
/// </summary>
public class DynamicWebProxy : IDynamicWebProxy
{
    private static readonly Uri WebAddress = new("http://example.com/");

    public bool ShouldBypassProxy => HttpClient.DefaultProxy.GetProxy(WebAddress) is null;
}
