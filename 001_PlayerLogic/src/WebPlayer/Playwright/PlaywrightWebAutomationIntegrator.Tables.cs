using Microsoft.Playwright;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;

namespace PlayerLogic.WebPlayer.Playwright;

public sealed partial class PlaywrightWebAutomationIntegrator
{
    /// <summary>
    /// The table pass of a find: the selector's candidates are the tables, and the recorded table
    /// data picks the cell inside them. The column breakdown of the search is kept for the caller
    /// of the find.
    /// </summary>
    private async Task<LocatorRunResult> ResolveTableCellAsync(
        PlayableScriptWebInstruction webInstruction,
        WebSelector selector,
        ILocator locator,
        IReadOnlyList<int> candidates,
        IReadOnlyList<PlaywrightFrameChain.FrameStep> frameChain,
        IElementFinder elementFinder,
        string matchedSelector,
        TextConditionStatus textConditionStatus,
        CancellationToken token)
    {
        Logger.Info(LogCyvovelContext.WebPlayer, $"[PlaywrightEngine] Table rule applies; searching the cell in {candidates.Count} table(s) of {selector.MustBeRunWith}: {matchedSelector}");

        var finder = elementFinder as PlaywrightElementFinder;
        var tableFinder = new PlaywrightTableFinder(
            new PlaywrightTableEngine(_engine.Page, expression => _engine.LocatorIn(frameChain, expression)),
            RulesOf(elementFinder),
            null);
        var outcome = await tableFinder.FindCellAsync(
            webInstruction,
            candidates.Select(locator.Nth).ToList(),
            finder?.IndicationQueue ?? IndicationQueue,
            finder?.IsAiHealingAvailable ?? false,
            token);
        _lastTableMismatches = outcome.Mismatches;

        return outcome.Cell is null
            ? await BuildRunResultAsync(webInstruction, locator, Array.Empty<int>(), textConditionStatus, matchedSelector, outcome.Status)
            : await FoundAsync(webInstruction, outcome.Cell, textConditionStatus, matchedSelector, outcome.Status);
    }
}
