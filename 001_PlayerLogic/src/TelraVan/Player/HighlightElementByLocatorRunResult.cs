using Cyvovel.Infra.Data.Enums;

namespace TelraVan.Player;

/// <summary>
/// Result of highlighting an element by locators. Each dictionary is keyed by id and starts empty.
/// </summary>
public class HighlightElementByLocatorRunResult
{
    public string ActualXpath { get; set; }
    public IDictionary<Guid, FindElementResultStatus> LocatorRunStatuses { get; set; } = new Dictionary<Guid, FindElementResultStatus>();
    public IDictionary<Guid, bool> EmbeddedDocumentsListRunStatuses { get; set; } = new Dictionary<Guid, bool>();
    public IDictionary<Guid, string> LocatorMessages { get; set; } = new Dictionary<Guid, string>();
}
