/*
 * Holds the recorded settings that say how a table is found, read, compared and scrolled during
 * play, set as properties and read by the table-playing code. Two helper methods turn optional
 * recorded values into usable defaults: one gives the XPath for counting rows, the other gives the
 * hidden-node conditions to strip from headers and cells.
 */
using TelraVan.Utils;

namespace TelraVan.Player.PlayableScript;

/// <summary>
/// How a recorded table is read during play: the XPaths of its rows, headers and cells, the
/// attributes that carry row indexes and counts, how the row is found and how the table scrolls.
/// </summary>
public class TableData
{
    public string TableType { get; set; }
    public string TableXpath { get; set; }
    public string TableRowXpath { get; set; }
    public string ParentTableXpath { get; set; }
    public string PlayerHeaderXpath { get; set; }
    public string PlayerRowXpath { get; set; }
    public string PlayerRowIdColumnXpath { get; set; }
    public string LastRowXpath { get; set; }
    public string RowFromCellXpath { get; set; }
    public string RowExtensionXpath { get; set; }
    public string RowGroupingAttribute { get; set; }
    public string CellsByGroupingXpath { get; set; }
    public string GetCellsInARow { get; set; }
    public string NonPersistedIdCellsXpath { get; set; }
    public string NonPersistedRowByIndexXpath { get; set; }
    public string SelectedCellXPath { get; set; }
    public int? SelectedColumnIndex { get; set; }
    public string ElementInsideCellXpath { get; set; }
    public bool UseElementInsideCellXpathFromRecording { get; set; }
    public string ComponentType { get; set; }
    public string ComponentTypeXpath { get; set; }
    public string TextFromInnerElementInCell { get; set; }
    public List<string> TakeCellTextFromInnerElement { get; set; }
    public string titleAsTextXpath { get; set; }
    public string RegexMatchingValuesReplacement { get; set; }
    public string ExcludeStringFromColumnsOnComparisonRegex { get; set; }
    public string ConditionOnCellWrongMatch { get; set; }
    public string FiltersXpath { get; set; }
    public string SendFiltersButtons { get; set; }
    public string ScrollbarXpath { get; set; }

    public string AttrCountRowsInTable { get; set; }
    public string AttrIndexInRow { get; set; }
    public string AttrRealIndexInRow { get; set; }
    public string AttrIndexOfHeaderToSortXpath { get; set; }

    public FindRowStrategy FindRowStrategy { get; set; }
    public int FindRowNumber { get; set; }
    public FindInputStrategy FindInputStrategy { get; set; }
    public bool UseLabelForRowFind { get; set; }
    public bool ShouldReturnFirstRow { get; set; }
    public bool ShouldIncludeEmptyHeaders { get; set; }
    public bool ShouldIgnoreSelectedCellOnRowCompare { get; set; }
    public bool ShouldHeaderStartIndex { get; set; }
    public bool ShouldSub1FromCount { get; set; }
    public bool ShouldClickOnCell { get; set; }
    public bool ShouldGoToUpperNode { get; set; }
    public bool IsPlaySelectedCell { get; set; }
    public bool IgnoreMissingCells { get; set; }
    public bool RemoveFirstColumn { get; set; }
    /// <summary>
    /// Unlike RemoveFirstColumn, this is a string, not a flag.
    /// </summary>
    public string RemoveFirstColumnIfNodesNotFound { get; set; }
    public bool RemoveHiddenChildren { get; set; }
    public List<string> RemoveHiddenChildrenConditions { get; set; }
    public bool ConcatInputValueToText { get; set; }
    public bool UseJavascriptForTextExtraction { get; set; }
    public bool UseSelenium { get; set; }
    public bool AUTHasCombobox { get; set; }

    public bool ScrollHorizontally { get; set; }
    public bool ScrollVertically { get; set; }
    public bool ScrollToTopWithoutRowIndex { get; set; }
    public bool DataInSameCellIdChangesOnScroll { get; set; }
    public int ScrollNumber { get; set; }
    public int CheckDataFrequencyOnScrolling { get; set; }
    public int WaitTimeAfterScrolling { get; set; }
    public int RetryScrollBeginOfTable { get; set; }
    public int MaxStaleAttempts { get; set; }

    /// <summary>
    /// The XPath that matches every row: TableRowXpath when recorded, otherwise LastRowXpath
    /// without its last() position.
    /// </summary>
    public string GetCountRowsXpath()
    {
        // An empty TableRowXpath counts as not recorded, the same as null.
        if (!string.IsNullOrEmpty(TableRowXpath))
        {
            return TableRowXpath;
        }

        // Every "[last()]" in the path is removed, not just the last one. For example,
        // "//tbody/tr[last()]" becomes "//tbody/tr", and "//div[last()]/tr[last()]" becomes
        // "//div/tr". Returns null when neither XPath is set.
        return LastRowXpath?.Replace("[last()]", string.Empty);
    }

    /// <summary>
    /// The XPaths of the hidden nodes to strip from headers and cells: the recorded conditions, or
    /// by default the nodes hidden by an inline display:none style.
    /// </summary>
    public List<string> GetRemoveHiddenChildrenConditions()
    {
        // The property pattern only matches a non-null list with at least one entry, so an empty
        // recorded list gets the default. The recorded list itself is returned, not a copy, so
        // changes the caller makes show up in the property.
        if (RemoveHiddenChildrenConditions is { Count: > 0 })
        {
            return RemoveHiddenChildrenConditions;
        }

        // translate strips spaces from the style before the check, so "display: none" and "display
        // :none" match as well. A new list is built on each call, so callers may change it freely.
        return new List<string> { ".//*[contains(translate(@style, ' ', ''), 'display:none')]" };
    }
}
