/*
 * Finds the single table cell a recorded web instruction targets, among candidate table locators
 * found by Playwright. FindCellAsync wraps each locator as a table handle and runs a TablePlayer
 * search with the instruction's table data. When that search is inconclusive, it runs a second
 * search with the rule's table data. It then turns the last search's flags and cell count into a
 * failure status, or null when a cell was found. The first cell's locator, the status and the
 * mismatch breakdown are returned together.
 */
using Microsoft.Playwright;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.WebPlayer.Tables;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Locates a recorded instruction's table cell through <see cref="TablePlayer"/>, wrapping each
/// candidate table locator in a <see cref="PlaywrightTableElementHandle"/>.
/// </summary>
internal sealed class PlaywrightTableFinder(
    ITableEngine engine,
    Dictionary<string, RuleObject> rules,
    IInstructionExecuteManager instructionExecuteManager)
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly ITableEngine _engine = engine;
    /// <summary>
    /// Keyed by rule id. FindCellAsync reads entries from it and, on a retry, overwrites the row
    /// strategy on the entry's table data.
    /// </summary>
    private readonly Dictionary<string, RuleObject> _rules = rules;
    private readonly IInstructionExecuteManager _instructionExecuteManager = instructionExecuteManager;

    /// <summary>
    /// The instruction asks to act on a data cell (<see cref="PlayableScriptWebInstruction.TableData"/>
    /// with no <see cref="PlayableScriptWebInstruction.ElementToFocusBeforeOn"/>), and its rule is known.
    /// </summary>
    internal static bool AppliesTo(PlayableScriptWebInstruction instruction, Dictionary<string, RuleObject> rules)
        => instruction.TableData != null
           && instruction.ElementToFocusBeforeOn == null
           && instruction.RuleId != null
           && rules.ContainsKey(instruction.RuleId);

    /// <summary>
    /// Mismatches carries the per-column mismatch breakdown when the table search reported one.
    /// </summary>
    internal sealed record Outcome(
        ILocator? Cell,
        FindElementResultStatus? Status,
        Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? Mismatches);

    /// <summary>
    /// The caller should first check AppliesTo, since TableData and RuleId are dereferenced with
    /// the null-forgiving operator.
    /// </summary>
    internal async Task<Outcome> FindCellAsync(
        PlayableScriptWebInstruction instruction,
        IReadOnlyList<ILocator> candidateTables,
        WebEntityQueue<InstructionIndication> indicationQueue,
        bool isAiHealingAvailable,
        CancellationToken token)
    {
        // The list is built once, and the same handles are passed to both searches.
        var tables = candidateTables
            .Select(l => (ITableElementHandle)new PlaywrightTableElementHandle(l))
            .ToList();

        var (cells, mismatches, isRecordedRow, isInnerElementNotFound) =
            await RunAsync(instruction.TableData!, instruction, tables, indicationQueue,
                isAiHealingAvailable, token);

        // Without a single cell or a one-column mismatch, retry with the rule's table data,
        // keeping the instruction's row strategy.
        if (cells.Count != 1
            && mismatches?.Any(row => row.Value.Count == 1) != true
            && _rules.TryGetValue(instruction.RuleId!, out var rule) && rule.TableData != null)
        {
            Logger.Info(LogCyvovelContext.WEB_PLAYER, "[PlaywrightTables] No single cell from the recorded table data; retrying with the rule's.");
            // The strategy is written onto the rule object held in _rules, so it stays set on that
            // entry after this call returns.
            rule.TableData.FindRowStrategy = instruction.TableData!.FindRowStrategy;
            var retry = await RunAsync(rule.TableData, instruction, tables, indicationQueue,
                isAiHealingAvailable, token);
            cells = retry.cells;
            isRecordedRow = retry.isRecordedRow;
            isInnerElementNotFound = retry.isInnerElementNotFound;
            // The retry's cell list and flags always replace the first run's. The first run's
            // mismatches are kept only when the retry reports none.
            mismatches = retry.mismatches ?? mismatches;
        }

        // Reading the strategy from the instruction gives the same value after a retry, because
        // that strategy was copied onto the rule's table data.
        var status = DetermineStatus(instruction, isRecordedRow, isInnerElementNotFound, cells.Count, mismatches);

        Logger.Info(LogCyvovelContext.WEB_PLAYER,
            $"[PlaywrightTables] cells={cells.Count}, recordedRow={isRecordedRow}, " +
            $"innerElementMissing={isInnerElementNotFound}, status={status?.ToString() ?? "found"}");

        // If several cells matched, the first one is returned and the status is still null. The
        // cast works only if the player returns handles of the Playwright type that was passed in.
        return new Outcome(cells.Count > 0 ? ((PlaywrightTableElementHandle)cells[0]).Locator : null, status, mismatches);
    }

    private async Task<(List<ITableElementHandle> cells,
                        Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? mismatches,
                        bool isRecordedRow, bool isInnerElementNotFound)> RunAsync(
        TableData tableData,
        PlayableScriptWebInstruction instruction,
        List<ITableElementHandle> tables,
        WebEntityQueue<InstructionIndication> indicationQueue,
        bool isAiHealingAvailable,
        CancellationToken token)
    {
        // A new player is created on each call, so the first search and the retry keep no state
        // between them.
        var player = TablePlayerFactory.Create(tableData, _engine, _instructionExecuteManager,
            instruction, _rules, instruction.RuleId);
        // These are set before FindCellInTable runs so the search can use them.
        player.IndicationQueue = indicationQueue;
        player.IsAiHealingAvailable = isAiHealingAvailable;

        var (cells, mismatches, isRecordedRow, isInnerElementNotFound) =
            await player.FindCellInTable(tables, token);
        return (cells, mismatches, isRecordedRow, isInnerElementNotFound);
    }

    /// <summary>
    /// After a missing inner element (anchor or action target), the miss is attributed to the
    /// action's role. Any found cell yields no failure status. Otherwise the row strategy, then
    /// the header breakdown, decides the status.
    /// </summary>
    private static FindElementResultStatus? DetermineStatus(
        PlayableScriptWebInstruction instruction,
        bool isRecordedRow,
        bool isInnerElementNotFound,
        int cellCount,
        Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? mismatches)
    {
        // This is checked before the cell count, so a missing inner element decides the status
        // even when cells were returned.
        if (isInnerElementNotFound)
        {
            return instruction.ActionType == PlayableScriptWebActionType.Verification
                ? FindElementResultStatus.LastCellInRowNotFound
                : FindElementResultStatus.ElementToPerformActionNotFound;
        }

        if (cellCount == 0)
        {
            // Take the non-best-match path with mismatches {row: {col: info with ColumnName
            // "Price"}}: one row has exactly one entry, so the result is
            // DesiredValueNotFoundInTable. If no row has a single entry, FirstOrDefault returns a
            // default pair whose Value is null, and the result is MultipleValuesFoundInTable.
            return instruction.TableData!.FindRowStrategy is FindRowStrategy.BestMatchCellByValue
                                                           or FindRowStrategy.BestMatchCellByValueRegex
                ? isRecordedRow
                    ? FindElementResultStatus.NoSpecificColumnFoundInElementsMap
                    : FindElementResultStatus.NoValuesFoundInElementsMap
                : mismatches is null
                    ? FindElementResultStatus.ElementNotFound
                    : mismatches.FirstOrDefault(row => row.Value.Count == 1).Value?.Values
                                .FirstOrDefault()?.ColumnName is not null
                        ? FindElementResultStatus.DesiredValueNotFoundInTable
                        : FindElementResultStatus.MultipleValuesFoundInTable;
        }

        // Reached only when at least one cell was found and no inner element was missing.
        return null;
    }
}
