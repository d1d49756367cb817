using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
///     The Playwright element finder: the recorded-rules element resolution, the AI-healing entry point and the raw
///     locator/attribute/XPath conveniences. Resolution itself is
///     <see cref="PlaywrightWebAutomationIntegrator.FindDomAndElement" />, whose outcome is carried back inside the result.
/// </summary>
/// <param name="integrator">The owning integrator; holds the session and the resolution history.</param>
internal sealed class PlaywrightElementFinder(PlaywrightWebAutomationIntegrator integrator) : IElementFinder
{
    /// <summary>
    /// One logger shared by every finder instance, named after this class.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Never null: SetRules replaces a null dictionary with an empty one, so lookups against Rules
    /// need no null check.
    /// </summary>
    private Dictionary<string, RuleObject> _rules = new();

    /// <summary>Gets the recorded rules keyed by name; <see cref="Find(PlayableScriptWebInstruction, IWebAutomationIntegrator, CancellationToken, Guid?, bool?, bool?)" /> resolves against them.</summary>
    internal Dictionary<string, RuleObject> Rules => _rules;

    /// <summary>
    /// Assigned by the caller; this class never reads or sets it.
    /// </summary>
    public WebEntityQueue<InstructionIndication> IndicationQueue { get; set; }

    /// <summary>
    /// Assigned by the caller; nothing in this class reads it.
    /// </summary>
    public bool IsAiHealingAvailable { get; set; }

    /// <inheritdoc />
    /// <remarks>
    ///     The pass is a single resolution by the integrator; its status, columns and healing outcome all come out of it.
    /// </remarks>
    public Task<(LocatorsRunResult ElementFinderResult, bool IsFriendlyElement, bool IsBypassedElement, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatches)> Find(
        PlayableScriptWebInstruction instruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        CancellationToken token,
        Guid? specificSelectorId = null,
        bool? onlyOneChance = false,
        bool? takeFirstInCaseOfMultipleResults = false) =>
        integrator.FindDomAndElement(instruction, webAutomationIntegrator, this, token, specificSelectorId);

    /// <inheritdoc />
    public async Task<LocatorRunResult> FindByLocator(
        PlayableScriptWebInstruction instruction,
        IWebAutomationIntegrator webAutomationIntegrator,
        WebSelector webSelector,
        CancellationToken token)
    {
        // The pass is narrowed to this one selector's id, so only its status and text condition
        // matter; the row, duplicate and column outcomes are dropped.
        var (result, _, _, _) = await integrator.FindDomAndElement(instruction, webAutomationIntegrator, this, token, webSelector.Id);

        // A selector the pass recorded no status for reads as NotFound rather than failing the
        // lookup.
        return ToSingleResult(result, webSelector.Id);
    }

    /// <inheritdoc />
    public async Task<LocatorRunResult> FindByLocator(IWebAutomationIntegrator webAutomationIntegrator, string locator, PlayableScriptWebInstruction instruction, CancellationToken token) =>
        await integrator.FindByRawLocatorAsync(locator, token) ?? NotFound();

    /// <inheritdoc />
    /// <remarks>
    ///     The attribute value is escaped so that a value carrying a quote or a bracket still forms a selector for
    ///     that attribute.
    /// </remarks>
    public LocatorRunResult FindByAttribute(IWebAutomationIntegrator webAutomationIntegrator, string attributeName, string attributeValue) =>
        integrator.FindByRawLocatorAsync($"css=[{attributeName}=\"{PlaywrightSelectorTranslator.EscapeCssAttributeValue(attributeValue)}\"]", CancellationToken.None).GetAwaiter().GetResult()
        ?? NotFound();

    /// <inheritdoc />
    public void SetRules(Dictionary<string, RuleObject> rules) => _rules = rules ?? new Dictionary<string, RuleObject>();

    /// <inheritdoc />
    /// <remarks>
    ///     The expression is resolved by Playwright's own xpath engine.
    /// </remarks>
    public List<IElementWrapper> FindByXPath(string xpath, IWebAutomationIntegrator webAutomationIntegrator) =>
        integrator.MatchesOfAsync("xpath=" + xpath, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public List<IElementWrapper> GetElementsByJavaScript(string selector, IWebAutomationIntegrator webAutomationIntegrator) =>
        integrator.MatchesOfScriptAsync(selector).GetAwaiter().GetResult();

    /// <summary>
    ///     Reads the resolution a multi-selector pass recorded for one selector into the single-element result the
    ///     rules resolver consumes. A selector with no recorded status or text condition gets the default one. The
    ///     candidate alternatives stay empty.
    /// </summary>
    private static LocatorRunResult ToSingleResult(LocatorsRunResult result, Guid selectorId) => new()
    {
        SeleniumElement = result.SeleniumElement,
        ActualXpath = result.ActualXpath,
        Status = result.LocatorRunStatuses.TryGetValue(selectorId, out var status) ? status : FindElementResultStatus.NotFound,
        TextConditionStatus = result.TextConditionStatuses.TryGetValue(selectorId, out var textStatus) ? textStatus : default,
        SeleniumElements = []
    };

    /// <summary>Reports a lookup that found nothing as the NotFound outcome every consumer branches on.</summary>
    private static LocatorRunResult NotFound() => new() { Status = FindElementResultStatus.NotFound, SeleniumElements = [] };
}
