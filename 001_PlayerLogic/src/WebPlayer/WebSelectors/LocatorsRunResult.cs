/*
 * Plain result holders for element lookup: LocatorRunResult carries one locator's outcome (found
 * element or elements, status, XPath used, text condition status and any coordinate finder error),
 * while LocatorsRunResult keeps the chosen element and per-Guid statuses and messages.
 */
using PlayerLogic.Interfaces.WebPlayer;
using TelraVan.WebRecorder.Context;
using Cyvovel.Infra.Data.Enums;

namespace PlayerLogic.WebPlayer.WebSelectors;

public class LocatorRunResult
{
    public IElementWrapper? SeleniumElement { get; set; }
    public FindElementResultStatus Status { get; set; }
    public string? ActualXpath { get; set; }
    public List<IElementWrapper>? SeleniumElements { get; set; }
    public TextConditionStatus TextConditionStatus { get; set; }
    public string? CoordinateFinderErrorMessage { get; set; }
}

public class LocatorsRunResult
{
    public IElementWrapper? SeleniumElement { get; set; }
    public string? ActualXpath { get; set; }
    /// <summary>
    /// Every dictionary starts empty so callers can add entries without a null check.
    /// </summary>
    public IDictionary<Guid, FindElementResultStatus> LocatorRunStatuses { get; set; } = new Dictionary<Guid, FindElementResultStatus>();
    public IDictionary<Guid, TextConditionStatus> TextConditionStatuses { get; set; } = new Dictionary<Guid, TextConditionStatus>();
    public IDictionary<Guid, bool> EmbeddedDocumentsListRunStatuses { get; set; } = new Dictionary<Guid, bool>();
    public IDictionary<Guid, string> LocatorMessages { get; set; } = new Dictionary<Guid, string>();
}
