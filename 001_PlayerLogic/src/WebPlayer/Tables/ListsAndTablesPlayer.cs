/*
 * Finds, during playback, the web table row that matches a recorded row and the cell in it to act
 * on, scrolling virtualized tables until the row shows up or the data runs out. FindCellInTable
 * prepares the recorded cells and the page headers, builds a row XPath for the configured
 * strategy, searches the current view through FindCellsAsync, and then alternates mouse scrolls
 * with further searches. FindCellsAsync turns each candidate row into a header-to-text map with
 * GetTextCells and GetPlayerRow and compares it with the recorded row. On a match it scrolls to
 * the cell, clicks it and may swap in an element inside it. The table is held in one shared
 * wrapper with a live element and a parsed HTML snapshot, and after any scroll or stale-element
 * recovery the snapshot must be re-parsed before it is read again. Column mismatches found along
 * the way collect in an instance field and are returned when no row is found.
 */
using HtmlAgilityPack;
using OpenQA.Selenium;
using CyvovelAI;
using TelraVan;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.WebPlayer.Exceptions;
using PlayerLogic.WebPlayer.Selenium;
using WebRecorder.Common.Context;
using System.Text.RegularExpressions;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using System.Linq;
using Cyvovel.Infra.Utils.Task;
using Cyvovel.Infra.Utils;
using NLog;
using Microsoft.Playwright;
using ILogger = NLog.ILogger;

namespace PlayerLogic.WebPlayer.Tables
{
    /// <summary>
    /// Table player that keeps state between calls: the wrapper for the table being searched, the
    /// mismatches gathered while comparing rows, and a one-shot flag for the hidden-children
    /// fallback. Settings come from two places, the instruction's TableData and the rule object
    /// looked up by rule id. Where the rule object has table data, several helpers prefer its
    /// values over _tableData.
    /// </summary>
    public class ListsAndTablesPlayer : TablePlayer
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared settings object that methods below write into (ElementInsideCellXpath,
        /// ShouldHeaderStartIndex, FindRowStrategy). Those changes outlive the call that made them
        /// and are seen by every later read on this instance.
        /// </summary>
        private readonly TableData _tableData;
        /// <summary>
        /// Holds the table being searched as a live element plus a parsed HTML snapshot. It is
        /// assigned per table element at the top of the loop in FindCellInTable, so helpers that
        /// read it only work after that point. Scroll and stale-element paths replace its live
        /// element and re-parse its snapshot.
        /// </summary>
        private CyvovelTableElementWrapper _cyvovelTableElementWrapper;
        public ITableEngine Engine { get; set; }
        public PlayableScriptWebInstruction Instruction { get; set; }

        private readonly IInstructionExecuteManager _instructionExecuteManager;

        private Dictionary<string, RuleObject> _rules;

        /// <summary>
        /// Table settings of the rule whose key equals the rule id. Stays null when the rules
        /// dictionary has no such key, and reads below guard it with ?. or an explicit null check.
        /// </summary>
        private RuleObject _ruleObject;

        // mismatches in column values
        private Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? mismatchColumns;
        /// <summary>
        /// Compared against one fixed rule id in FindCellInTable, RemoveHiddenChildrenFromHeaders
        /// and GetTextCells to turn on the hidden-children fallback.
        /// </summary>
        private readonly string _ruleId;

        /// <summary>
        /// Set to true just before the fallback rerun in FindCellInTable. From then on, headers and
        /// cells use the hidden-children conditions from _tableData instead of the rule's. Nothing
        /// in this class resets it, so the rerun happens at most once per instance.
        /// </summary>
        private bool _useTableDataForRemoveHiddenChildren;

        // Tracks whether the RowsCountAttribute actually exists on the table element.
        // If it doesn't exist, it should not be used as a fallback for staleness detection.
        private bool rowsCountAttributeExists;

        public ListsAndTablesPlayer(ITableEngine engine, PlayableScriptWebInstruction instruction, TableData tableData, IInstructionExecuteManager instructionExecuteManager, Dictionary<string, RuleObject> rules, string ruleId)
        {
            Engine = engine;
            Instruction = instruction;
            _tableData = tableData;
            try
            {
                // Both Less and Equal count as a lower version, so a build equal to the fixed
                // version is also rewritten below.
                var compareResult = CustomVersionComparer.Compare(instruction.scriptBuilderVersion, "26.01.00");
                bool isLowerVersion = compareResult == TelraVan.Utils.VersionComparisonResult.Less ||
                                      compareResult == VersionComparisonResult.Equal;
                // Applies only to this one rule id on a lower build, and only when the recorded
                // inner-cell XPath is exactly one of the two strings below. Any other XPath is
                // left as recorded.
                if (instruction.RuleId.Equals("a5e1628b-57dc-42e8-978b-6b9e3269b30g") && isLowerVersion)
                {
                    if (_tableData.ElementInsideCellXpath.Equals(".//input") || _tableData.ElementInsideCellXpath.Equals(".//span[contains(@class,'sapMSelectListItemText')]"))
                    {
                        logger.Info(LogCyvovelContext.EmptyContext, "Fixing ElementInsideCellXpath");
                        _tableData.ElementInsideCellXpath = ".//div[contains(@class,'sapMSltWithArrow')]";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, for example a null RuleId or a null ElementInsideCellXpath
                // reaching Equals, is only logged as a warning. Construction then goes on with the
                // settings unchanged.
                logger.Warn(ex, LogCyvovelContext.EmptyContext, "Exception in transfer for bug TDX-05758");
            }

            _instructionExecuteManager = instructionExecuteManager;
            _rules = rules;
           
            _ruleId = ruleId;
            // _ruleObject stays null when the rule id is absent.
            if (_rules.Any(x=>x.Key == ruleId))
            {
                _ruleObject = _rules.First(x => x.Key == ruleId).Value;
            }
        }

        /// <summary>
        /// Find the row and game by take all the cell data and compare to the recorded one. If matched GameElement found return true, otherwise return false, <br></br>
        /// and clickCellsElements is List to save all the cells element in the managed row
        /// </summary>
        /// <param name="tableElements">web table elements</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task<(List<ITableElementHandle> tableElements, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatchInfo, bool isInaccuratePlayback, bool isActionKey)> FindCellInTable(List<ITableElementHandle> tableElements, CancellationToken token)
        {
            // Recomputed on every call from either source of the count attribute. GetCountRows may
            // clear it later when the attribute is absent on the live element, which switches
            // end-of-data detection to comparing samples of the row count.
            rowsCountAttributeExists = _tableData.AttrCountRowsInTable != null
                                       || _ruleObject?.TableData.AttrCountRowsInTable != null;
            bool isRecordedRow = false;
            bool isInnerElementNotFound = false;
            // Live cell handles of the chosen row, returned as the first tuple item. The list
            // stays empty when nothing was found.
            List<ITableElementHandle> clickCellsElements = new List<ITableElementHandle>();

            try
            {
                // Maps a row index to the snapshot cell chosen in that row. It is only consulted
                // at end of data, where exactly one entry means a single matching row was
                // collected.
                Dictionary<int, ICyvovelTableElement> clickCellsOnPlayer = new Dictionary<int, ICyvovelTableElement>();
                //Remove not enabled cells if NOT DEFAULT stragtegy
                var recordRowData = Instruction.TableRowData.Where(r => IsCellEnabled(Instruction.TableData.FindRowStrategy, r.IsEnabled)).ToList();

                // Where/ToList never yields null, so the real guard is emptiness. Under
                // ByMatchingValues, a recording whose cells are all disabled also ends here, with
                // an empty list and no mismatch data.
                if (recordRowData == null || recordRowData.Count == 0)
                {
                    logger.Error(LogCyvovelContext.EmptyContext, "Failed to play instruction as Instruction.TableRowData is empty");
                    return (clickCellsElements, null, false, false);
                }

                foreach (var tableElement in tableElements)
                {
                    // A fresh wrapper per table element. The snapshot is parsed from outerHTML now
                    // and goes out of date after scrolling, which is why later steps re-parse it.
                    _cyvovelTableElementWrapper = new CyvovelTableElementWrapper(_tableData.UseSelenium, ParseElementToHtmlNode(tableElement), tableElement);
                    // Kept so the table can be looked up again by id after a stale-element error,
                    // both in the loop below and in the scroll-to-start helpers.
                    string tableId = tableElement.GetAttribute("id");
                    //headers <= player headers
                    List<string> headers = GetHeaders(_tableData.AttrIndexOfHeaderToSortXpath, _tableData.ExcludeStringFromColumnsOnComparisonRegex, false);

                    //when headers contains the same text like 'text', change to unique name and cell contain )2', change cell name
                    recordRowData.ForEach(data =>
                    {
                        
                        // Strips one trailing digit from a recorded header that differs from its
                        // display header, undoing a suffix added by the duplicate renaming below.
                        // Example: "Amount2" becomes "Amount", while "Item12" is kept because its
                        // second-to-last character is also a digit. When DisplayHeader holds the
                        // plain name, this lets the renaming below run again for the next table
                        // element without stacking suffixes.
                        if (data.Header != null && data.Header != data.DisplayHeader)
                        {
                            string valueString = data.Header.ToString();
                            if (valueString.Length > 1)
                            {
                                char lastChar = valueString[valueString.Length - 1];
                                char secondLastChar = valueString[valueString.Length - 2];
                                if (Char.IsDigit(lastChar) && !Char.IsDigit(secondLastChar))
                                {
                                    data.Header = valueString.Substring(0, valueString.Length - 1);
                                }
                            }
                        }
                        // The same exclusion regex is applied to page headers in GetHeaders, so
                        // recorded and page headers are trimmed alike before they are intersected.
                        if (data.Header != null && _tableData.ExcludeStringFromColumnsOnComparisonRegex != null)
                        {
                            data.Header = Regex.Replace(data.Header, _tableData.ExcludeStringFromColumnsOnComparisonRegex, string.Empty);
                        }
                    });
                    // Taken before recorded duplicates receive numeric suffixes below. It is the
                    // distinct recorded header names, in recorded order, that also appear among
                    // the page headers.
                    List<string> commonColumns = GetCommonColumns(headers, recordRowData, _tableData.ShouldIncludeEmptyHeaders);
                    // Repeated recorded headers are numbered the same way GetHeaders numbers
                    // repeated page headers. Example: three cells headed "Qty" become "Qty",
                    // "Qty1" and "Qty2". Empty headers are numbered only when
                    // ShouldIncludeEmptyHeaders is set.
                    var groupedBy = recordRowData.GroupBy(x => x.Header).Where(g => g.Count() > 1);
                    foreach (var columns in groupedBy.Where(x => !string.IsNullOrEmpty(x.Key) || _tableData.ShouldIncludeEmptyHeaders))
                    {
                        int i = 0;
                        foreach (var column in columns.Skip(1))
                        {
                            column.Header += (++i);
                        }
                    }

                    //if commonColumns empty remove hidden children
                    if (commonColumns.Count == 0 || (commonColumns.Count == 1 && string.IsNullOrEmpty(commonColumns[0])))
                    {
                        // Passing true reads the headers again with hidden children removed using
                        // the _tableData conditions. RemoveHiddenChildrenFromHeaders honours that
                        // flag only for the one rule id it checks. Only commonColumns is
                        // recomputed here; the headers list used later is the one read first.
                        var allHeaders = GetHeaders(_tableData.AttrIndexOfHeaderToSortXpath, _tableData.ExcludeStringFromColumnsOnComparisonRegex, true);
                        commonColumns = GetCommonColumns(allHeaders, recordRowData, _tableData.ShouldIncludeEmptyHeaders);
                    }

                    // With still no usable column, nothing is searched in this table element and
                    // the loop moves to the next one.
                    if (commonColumns.Count != 0 && !(commonColumns.Count == 1 && string.IsNullOrEmpty(commonColumns[0])))
                    {
                        // The id header is the selected cell's header for selected-value list
                        // actions, the id cell's header under ByKeyColumn, and an empty string
                        // otherwise.
                        string idHeader = GetIdHeader(recordRowData);

                        // Stays -1 when the id header is not among the page headers, for example
                        // the empty string. It only feeds the ByKeyColumn XPath templates.
                        int headerIndex = GetHeaderColumnIndex(headers, idHeader);

                        //Find the row by idHeader label was changed to non-editable and through filter was selected.                        

                        var selectedCell = Instruction.TableRowData.FirstOrDefault(r => r.IsSelected && (r.ComponentType != CellComponentType.checkGrid) && headers.Contains(r.Header)) ?? recordRowData.First(r => r.ComponentType != CellComponentType.checkGrid && headers.Contains(r.Header));

                        // selectedCell above prefers a selected, non-checkbox recorded cell whose
                        // header is on the page, and otherwise takes the first enabled such cell;
                        // when neither exists, First throws and the outer catch ends the call.
                        // With UseLabelForRowFind, its value is replaced by the selectedValue
                        // variable, which changes the value placed in the row XPath under
                        // ByMatchingValues.
                        if (Instruction.TableData.UseLabelForRowFind)
                        {
                            var lableVariable = Instruction.Variables.FirstOrDefault(v => v.Name == "selectedValue");
                            if (lableVariable != null)
                            {
                                selectedCell.Value = lableVariable.Value;
                            }
                        }


                        // The cell to act on is the selected recorded cell, which may have an
                        // empty header, or else the first enabled cell with a non-empty header
                        // found on the page. First throws when there is none.
                        var playCell = Instruction.TableRowData.FirstOrDefault(r => r.IsSelected && (headers.Contains(r.Header) || string.IsNullOrEmpty(r.Header))) ?? recordRowData.First(r => headers.Contains(r.Header) && !string.IsNullOrEmpty(r.Header));

                        // A first rendered row with index 2 means indexes count the header row.
                        // Setting ShouldHeaderStartIndex makes GetTrIndex subtract one and the
                        // row-number strategy add one. The flag is written to the shared settings
                        // and stays set.
                        if (GetIndexFirstTr() == 2)
                        {
                            _tableData.ShouldHeaderStartIndex = true;
                        }

                        // Returns an empty string when the strategy has no usable XPath template.
                        string rowFindBy = GetFindByAccordingToStrategy(recordRowData, selectedCell, headerIndex);
                        logger.Debug(LogCyvovelContext.EmptyContext, "=== rowFindBy: " + rowFindBy);
                        // Duplicate headers were suffixed above. ToDictionary throws on any key
                        // that still repeats, and the outer catch then turns that into an empty
                        // result.
                        Dictionary<string, string> recordedRow = ParseToDictionary(recordRowData);

                        // Parse operators for matching
                        Dictionary<string, MatchOperator> operatorsByColumn = ParseToOperatorDictionary(recordRowData);

                        // Filters are typed and submitted once, before any row is read, so the
                        // rows scanned below are the filtered ones.
                        if (_tableData.FiltersXpath != null)
                        {
                            FilterTable(commonColumns, recordedRow);
                        }

                        // scrollNum starts at 1 and grows by ScrollNumber with each scroll.
                        // Scrolling stops once it reaches the row count, so with 50 rows and
                        // ScrollNumber 1 there are at most 49 scrolls.
                        int scrollNum = 1;
                        int staleReferenceAttempt = 0;
                        // The larger of the two limits applies; for example, table data 3 and rule
                        // 5 give 5. When both are 0, the scroll loop never runs and only the first
                        // in-view search is made.
                        int maxStaleAttempts = Math.Max(_tableData.MaxStaleAttempts, _ruleObject?.TableData?.MaxStaleAttempts ?? 0);
                        bool isFoundOrEndOfData = false;
                        // When false, FindCellsAsync only collects matching cells without
                        // clicking. End of data then checks whether exactly one row was collected.
                        bool isStopWhenFound = _tableData.ShouldReturnFirstRow;
                        // After play inputs cell value, the table may be changed and scroll bar maybe move to top, may need add a retry to get player data again
                        int tableHeight = GetTableHeight();
                        if (tableHeight != 0)
                        {
                            int countRows = GetCountRows();
                            if (countRows != 0)
                            {
                                // Row-count samples. Without a count attribute, two equal
                                // consecutive samples mean further scrolling adds no rows.
                                List<int> countRowsToCompare = new() { countRows };
                                // Starts with the index of the first rendered row, not the last.
                                // For a view showing rows 1 to 20 it is 1 against a current value
                                // of 20, so the scroll loop searches again on its first pass.
                                int prevLastTrIndex = GetIndexFirstTr();
                                int currentLastTrIndex = GetIndexLastTr();
                                logger.Debug(LogCyvovelContext.EmptyContext, "=== Current last Tr Id is {0}", currentLastTrIndex);

                                try
                                {
                                    // First search of the rows already in view, without scrolling.
                                    // A match returns at once with no mismatch data, and the
                                    // stop-mode value this call returns is not kept.
                                    var (_isRecordedRow, _isStopWhenFound, _clickCellsElements, _clickCellsOnPlayer, _isInnerElementNotFound) = await FindCellsAsync(rowFindBy, idHeader, isStopWhenFound, headers, commonColumns, recordedRow, operatorsByColumn, playCell, tableHeight, token);
                                    isRecordedRow = _isRecordedRow;
                                    clickCellsElements = _clickCellsElements;
                                    isInnerElementNotFound = _isInnerElementNotFound;

                                    if (isRecordedRow)
                                    {
                                        return (clickCellsElements, null, isRecordedRow, isInnerElementNotFound);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure of the in-view search, including stale elements,
                                    // is only logged at debug level; the scroll loop below then
                                    // tries again.
                                    logger.Debug(LogCyvovelContext.EmptyContext, "Error on trying to find row in current view. Will go further with scrolling logic.");
                                }

                                // A positive first index means rows carry an index attribute, so
                                // scrolling back to the top can be checked by index.
                                // GetIndexFirstTr returns 0 without the attribute and -2 when no
                                // first row is found.
                                if (prevLastTrIndex > 0)
                                {
                                    await ScrollToStartOfTableAsync(tableHeight, tableId,token);
                                }
                                else if (_tableData.ScrollToTopWithoutRowIndex && HasNoRowIndexAttribute() && _tableData.ScrollbarXpath != null)
                                {
                                    // Signature-based return to the top, used only when it is
                                    // configured, no row-index attribute exists and a scrollbar
                                    // XPath is known.
                                    await ScrollToStartOfTableWithoutRowIndexAsync(tableHeight, tableId, token);
                                }
                                
                                // Track AI skip message (max 1 per instruction)
                                bool skipIndicationSent = false;

                                // Ends on a found row, end of data, a vanished table, or too many
                                // stale-element errors.
                                while (staleReferenceAttempt < maxStaleAttempts && !isFoundOrEndOfData)
                                {
                                    // Send AI skip indication after 3 scrolls without finding the row
                                    if (!skipIndicationSent && scrollNum >= 3 && IndicationQueue != null && IsAiHealingAvailable)
                                    {
                                        // Sent once, when scrollNum reaches 3. With ScrollNumber 1
                                        // that is the pass after the second scroll (1, 2, 3).
                                        // Strategies other than the two named ones,
                                        // ByMatchingValues included, report as matching values.
                                        var strategy = _tableData.FindRowStrategy switch
                                        {
                                            FindRowStrategy.ByKeyColumn => "FINDING_TABLE_BY_KEY_COLUMN",
                                            FindRowStrategy.ByRowNumber => "FINDING_TABLE_BY_ROW_NUMBER",
                                            _ => "FINDING_TABLE_BY_MATCHING_VALUES"
                                        };
                                        IndicationQueue.Enqueue(new InstructionIndication(Instruction.Uid, $"SKIP_TO_AI_AVAILABLE:{strategy}"));
                                        skipIndicationSent = true;
                                    }
                                    
                                    try
                                    {
                                        // If the cancellation helper throws, the exception is not
                                        // a stale-element one, so it leaves this loop and reaches
                                        // the outer catch, which logs it and returns what was
                                        // collected.
                                        if (token.IsCancellationRequested)
                                        {
                                            logger.Debug(LogCyvovelContext.EmptyContext, "Time out to find cell in table");
                                            Cyvovel.Infra.TokenUtils.ThrowIfCancellationRequested(token);
                                            continue;
                                        }

                                        // Skip the re-find attempt when the row indexes (or, without a rows count attribute,
                                        // the counts of rows) have stopped changing between scrolls
                                        bool shouldFindCells = true;
                                        // With the count attribute, this test is true only when
                                        // the last index has not moved and is nonzero. For
                                        // example, prev 40 and current 40 skip the search, while
                                        // prev 1 and current 20 search. Without the attribute the
                                        // test always passes, and the choice falls to the
                                        // row-count samples checked next.
                                        if (!rowsCountAttributeExists || (prevLastTrIndex == currentLastTrIndex &&
                                                                         (prevLastTrIndex != currentLastTrIndex || prevLastTrIndex != 0)))
                                        {
                                            // With the attribute present, the search is skipped
                                            // here. Without it, the search is skipped only when
                                            // the two newest row-count samples are equal, for
                                            // example samples [20, 35, 35].
                                            if (rowsCountAttributeExists ||
                                                countRowsToCompare.Count >= 2 && countRowsToCompare[^1] == countRowsToCompare[^2])
                                            {
                                                shouldFindCells = false;
                                            }
                                        }

                                        if (shouldFindCells)
                                        {
                                            var (_isRecordedRow, _isStopWhenFound, _clickCellsElements, _clickCellsOnPlayer, _isInnerElementNotFound) = await FindCellsAsync(rowFindBy, idHeader, isStopWhenFound, headers, commonColumns, recordedRow, operatorsByColumn, playCell, tableHeight, token);
                                            isRecordedRow = _isRecordedRow;
                                            isStopWhenFound = _isStopWhenFound;
                                            clickCellsElements = _clickCellsElements;
                                            clickCellsOnPlayer = _clickCellsOnPlayer;
                                            isInnerElementNotFound = _isInnerElementNotFound;
                                            if (isRecordedRow)
                                            {
                                                return (clickCellsElements, null, isRecordedRow, isInnerElementNotFound);
                                            }
                                            // Marks this view as searched. Until the periodic data
                                            // check below moves currentLastTrIndex again, the next
                                            // passes skip the search.
                                            prevLastTrIndex = currentLastTrIndex;
                                        }

                                        //if last tr id equal to count of rows it's the end of the data
                                        bool isEndOfData = rowsCountAttributeExists
                                            ? currentLastTrIndex == countRows || currentLastTrIndex == countRows + 1
                                            : countRowsToCompare.Count >= 2 && countRowsToCompare[^1] == countRowsToCompare[^2];

                                        // In attribute mode, end of data means the last index
                                        // equals the row count or exceeds it by one, the second
                                        // case covering header-counted indexes. Example with 50
                                        // rows: a last index of 50 or 51 ends the scan.
                                        if (isEndOfData)
                                        {
                                            logger.Debug(LogCyvovelContext.EmptyContext, "=== clickCells count: {0}", clickCellsOnPlayer.Count);
                                            // Exactly one collected row in collect-only mode is
                                            // treated as the unique match. Zero or several
                                            // collected rows go to the else branch, which ends the
                                            // loop with the row not found.
                                            if (clickCellsOnPlayer.Any() && clickCellsOnPlayer.Count == 1)
                                            {
                                                // When cell ids change on scroll, the collected
                                                // handle is not used. The table is taken back to the
                                                // top and the scan restarts in stop mode, so the
                                                // next pass clicks the row as soon as it is found.
                                                if (_tableData.DataInSameCellIdChangesOnScroll)
                                                {
                                                    // A Home key press on the scrollbar is tried first;
                                                    // the stepwise scroll is the fallback when it fails
                                                    // or no scrollbar XPath is set.
                                                    if (!ScrollToStartOfTableInstantly(tableElement, _tableData.ScrollbarXpath))
                                                    {
                                                        await ScrollToStartOfTableAsync(tableHeight, tableId,token);
                                                    }
                                                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(1000, token);
                                                    _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
                                                    staleReferenceAttempt = 0;
                                                    isFoundOrEndOfData = false;
                                                    // -2 differs from any real last index, so the next
                                                    // pass searches the view again.
                                                    prevLastTrIndex = -2;
                                                    currentLastTrIndex = GetIndexLastTr();
                                                    countRows = GetCountRows();
                                                    scrollNum = 1;
                                                    isStopWhenFound = true;//Force the algorithm to find the exact row
                                                    clickCellsOnPlayer.Clear();
                                                    clickCellsElements.Clear();
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        logger.Debug(LogCyvovelContext.EmptyContext, "=== Try scroll into cell");
                                                        // Scrolls both ways to the single collected cell
                                                        // before the optional click.
                                                        await ScrollIntoRowByCellAsync(clickCellsElements.First(), true, true, token);

                                                        if (_tableData.ShouldClickOnCell)
                                                        {
                                                            clickCellsElements.First().Click();
                                                        }

                                                        // Sometimes the value is selected without clicking the cell itself,
                                                        // so a specific element in the cell has to be used.
                                                        if (_tableData.ElementInsideCellXpath != null)
                                                        {

                                                            // Placeholders in the inner XPath are replaced with
                                                            // instruction variables, and the result is stored
                                                            // back into the shared settings, so later calls see
                                                            // the already substituted path.
                                                            _tableData.ElementInsideCellXpath = GetElementInsideCellXpath();
                                                            clickCellsElements[0] = clickCellsElements.First().FindElement(_tableData?.ElementInsideCellXpath);
                                                        }
                                                        //The row is visible
                                                        isFoundOrEndOfData = true;
                                                    }
                                                    catch (TableElementStaleException)
                                                    {
                                                        //After I play inputs cell, rows may changed, Need to find again
                                                        scrollNum = 1;

                                                        // A stale element after acting on the cell restarts
                                                        // collection in stop mode, with every collected cell
                                                        // dropped.
                                                        isStopWhenFound = true;//Force the algorithm to find the exact row
                                                        //Reset count of rows etc.
                                                        clickCellsOnPlayer.Clear();
                                                        clickCellsElements.Clear();
                                                        // -2 and a row count of 0 force a fresh search on
                                                        // the next pass. With countRows at 0, the scroll
                                                        // branch ends the loop after its next scroll unless
                                                        // end of data is hit first.
                                                        prevLastTrIndex = -2;
                                                        countRows = 0;

                                                        // Negating the height reverses the direction of the
                                                        // scrolls below, the way the scroll-to-start helpers
                                                        // pass -tableHeight. A later data check resets it
                                                        // from GetTableHeight.
                                                        tableHeight = -tableHeight;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //The row is visible
                                                isFoundOrEndOfData = true;
                                            }
                                        }
                                        else
                                        {
                                            // Scrolls the live table by one table height per pass.
                                            Engine.ScrollByMouse(_cyvovelTableElementWrapper.LiveElement, tableHeight,0);
                                            await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(_tableData.WaitTimeAfterScrolling, token);
                                            // scrollNum counts scroll steps, not rows, but is
                                            // compared with the row count below as a cap.
                                            scrollNum += _tableData.ScrollNumber;

                                            //Some tables with virtual scrolling change ids of rows on each scroll
                                            if (_tableData.DataInSameCellIdChangesOnScroll)
                                            {
                                                // With isStopWhenFound true, GetIndexLastTr returns
                                                // the first row's index instead of the last one's.
                                                currentLastTrIndex = GetIndexLastTr(isStopWhenFound);
                                                _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
                                            }
                                            logger.Debug(LogCyvovelContext.EmptyContext, "=== scroll number: {0}", scrollNum);

                                            //If scroll more than CheckDataFrequencyOnScrolling check data
                                            if (scrollNum % _tableData.CheckDataFrequencyOnScrolling == 0)
                                            {
                                                // Runs on every pass where scrollNum is a multiple
                                                // of CheckDataFrequencyOnScrolling. Example:
                                                // frequency 2 and ScrollNumber 3 give scrollNum 4,
                                                // 7, 10, so checks happen at 4 and 10. A frequency
                                                // of 0 divides by zero, and the outer catch then
                                                // ends the call.
                                                prevLastTrIndex = currentLastTrIndex;
                                                currentLastTrIndex = GetIndexLastTr();
                                                countRowsToCompare.Add(GetCountRows()); //Store counts of rows

                                                logger.Debug(LogCyvovelContext.EmptyContext, "=== Current last Tr Id is {0}", currentLastTrIndex);
                                                _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
                                                tableHeight = GetTableHeight();
                                            }

                                            // Example with 50 rows and ScrollNumber 1: passes
                                            // continue until scrollNum reaches 50, then the loop
                                            // ends as end of data.
                                            if (scrollNum < countRows)
                                            {
                                                continue;
                                            }
                                            isFoundOrEndOfData = true;
                                        }
                                    }
                                    catch (TableElementStaleException ex)
                                    {
                                        logger.Error(ex, LogCyvovelContext.EmptyContext, "TableElementStaleException, attempt: {0}", staleReferenceAttempt);
                                        #region StaleReferenceException logic
                                        //After a few attempts table element may become Stale replace with new instance
                                        staleReferenceAttempt++;

                                        var U_tableElement = Engine.FindElementsById(tableId);
                                        if (U_tableElement.Any())
                                        {
                                            _cyvovelTableElementWrapper.LiveElement = U_tableElement.First();
                                            // The new live element gets a fresh snapshot, and the
                                            // index pair shifts so the next pass compares the new
                                            // last index with the old one.
                                            _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
                                            prevLastTrIndex = currentLastTrIndex;
                                            currentLastTrIndex = GetIndexLastTr();
                                            logger.Debug(LogCyvovelContext.EmptyContext, "=== Current last Tr Id is {0}", currentLastTrIndex);
                                        }
                                        else
                                            isFoundOrEndOfData = true;
                                        #endregion
                                    }
                                }

                                // Rule-specific fallback: when this one rule id found nothing, the
                                // whole search runs once more with the _tableData hidden-children
                                // conditions. Checking the flag first keeps the rerun from
                                // recursing again. It only runs for a table that had a height and
                                // rows.
                                if (!isRecordedRow && _ruleId == "9f8c47e7-9b23-4674-b45b-899c2f765690" && !_useTableDataForRemoveHiddenChildren)
                                {
                                    logger.Info(LogCyvovelContext.EmptyContext, "Row not found with rule RemoveHiddenChildren, trying fallback with TableData RemoveHiddenChildren");
                                    _useTableDataForRemoveHiddenChildren = true;
                                    if (_instructionExecuteManager != null)
                                    {
                                        // When a manager is present, the rerun uses the token it
                                        // returns for this instruction, with the timeout converted
                                        // from seconds to milliseconds, so 30 becomes 30000.
                                        // Otherwise the current token is kept.
                                        token = _instructionExecuteManager.RestartExecution(Instruction.Uid, Instruction.TimeoutSeconds * 1000);
                                    }
                                    // The recursive call starts over: it builds a new wrapper, new
                                    // headers and a new row XPath per table element.
                                    return await FindCellInTable(tableElements, token);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything not handled inside ends up here, for example First finding no cell, a
                // repeated key in ToDictionary or a failed parse. The method then returns the
                // cells collected so far with the current flags instead of throwing.
                logger.Error(ex, LogCyvovelContext.EmptyContext, "error playing table instruction");
            }

            // This class never clears mismatchColumns, so on a reused instance, the fallback rerun
            // included, entries from earlier passes stay in the returned map. Entries from later
            // rows with the same key replace earlier ones.
            return (await Task.FromResult(clickCellsElements), mismatchColumns, isRecordedRow, isInnerElementNotFound);
        }


        /// <summary>
        /// Clicks the first cell handle and recovers from not-interactable and not-found errors by
        /// scrolling: small horizontal steps first, then full-height vertical scrolls, while other
        /// errors use one of three plain retries. When every budget is used up it simply returns;
        /// only stale-element errors leave the method.
        /// </summary>
        private async Task ClickOnCellAsync(List<ITableElementHandle> clickCellsElements, int tableHeight, bool isVerticallyScrollingEnabled, bool isHorrizontalScrollingEnabled, CancellationToken token)
        {
            if (!_tableData.ShouldClickOnCell)
            {
                return;
            }

            bool done = false;
            int retries = 3;
            // Vertical retries are 40 only when vertical scrolling is enabled. When it is disabled
            // they are 0 and no vertical scroll is tried.
            int verticalScrollingRetries = isVerticallyScrollingEnabled ? 40 : 0;
            int horizontalScrollingRetries = isHorrizontalScrollingEnabled ? 60 : 0;
            // Horizontal step for ScrollByMouse; it becomes -5 when the engine reports a left
            // scroll direction for the cell.
            int delta = 5;
            // Counts not-interactable errors seen while the cell is inside the window. The first
            // is only counted, the second sends Tab to the active element, and later ones scroll
            // horizontally instead.
            int SendTabAlready = 0;

            if (Engine.GetHorizontalScrollDirection(clickCellsElements.First()) == ChromiumSeleniumIntegrator.ScrollDirection.Left)
            {
                delta = -5;
            }

            // With vertical scrolling off, its budget is 0 and this part of the test passes
            // through !isVerticallyScrollingEnabled. The horizontal budget is not part of the
            // condition, so running out of it does not end the loop.
            while (retries > 0 && (verticalScrollingRetries > 0 || !isVerticallyScrollingEnabled) && !done)
            {
                try
                {

                    // When the user has cancelled this instruction, a 50 ms wait is made through
                    // the token-checking helper before the click.
                    if (_instructionExecuteManager != null
                        && Instruction != null
                        && Instruction.Uid != null
                        && _instructionExecuteManager.IsExecutionCancelledByUser(Instruction.Uid))
                    {
                        await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(50, token);
                    }
                    // Thread.Sleep blocks the calling thread for 30 ms before every attempt
                    // instead of awaiting.
                    Thread.Sleep(30);

                    clickCellsElements.First().Click();

                    // Sometimes the value is selected without clicking the cell itself,
                    // so a specific element in the cell has to be used.
                    if (_tableData.ElementInsideCellXpath != null)
                    {
                        if (_tableData.ShouldClickOnCell)
                        {
                            clickCellsElements.First().Click();
                        }
                        _tableData.ElementInsideCellXpath = GetElementInsideCellXpath();
                       clickCellsElements.First().FindElement(_tableData?.ElementInsideCellXpath);
                    }

                    done = true;
                }
                catch (TableElementNotInteractableException) when (horizontalScrollingRetries > 0)
                {
                    if (Engine.IsCellInWindow(clickCellsElements.First()) && SendTabAlready < 2)
                    {
                        if (SendTabAlready == 1)
                        {
                            Engine.SendTabToActiveElement();
                        }
                        SendTabAlready++;
                    }
                    else
                    {
                        Engine.ScrollByMouse(_cyvovelTableElementWrapper.LiveElement, 0, delta);
                    }
                    horizontalScrollingRetries--;
                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(_tableData.WaitTimeAfterScrolling, token);
                }
                catch (TableElementNotInteractableException) when (isVerticallyScrollingEnabled)
                {
                    // Table is obscured by non WebElement, lets scroll
                    Engine.ScrollByMouse(_cyvovelTableElementWrapper.LiveElement, tableHeight,0);
                    // Each vertical retry scrolls the live table by its full height; up to 40 are
                    // allowed.
                    verticalScrollingRetries--;
                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(_tableData.WaitTimeAfterScrolling, token);
                }
                catch (TableElementNotFoundException) when (horizontalScrollingRetries > 0)
                {
                    // A cell not found is treated as lying off to the side: one horizontal step
                    // per retry, up to 60.
                    Engine.ScrollByMouse(_cyvovelTableElementWrapper.LiveElement, 0, delta);
                    horizontalScrollingRetries--;
                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(_tableData.WaitTimeAfterScrolling, token);
                }
                catch (TableElementStaleException)
                {
                    // Stale handles are not retried here; FindCellInTable's stale handler looks
                    // the table up again by id.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure waits 500 ms and uses one of the three plain retries.
                    // After the third, the loop ends with no click and no error.
                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(500, token);
                    retries--;
                }
            }
        }

        #region Private Method(s)
        /// <summary>
        /// Find the managed row and cell by compare Xpath with the row data recorded<br></br>
        /// once the row and game which compare to the recorded Data has been found,bool return true<br></br>
        /// and put the game element in the clickCellsElements
        /// </summary>
        /// <param name="rowFindBy"></param>
        /// <param name="idHeader">id column header</param>
        /// <param name="isStopWhenFound">true - show the first managed row found,false - show last managed row found</param>
        /// <param name="headers">columns header distinct</param>
        /// <param name="recordedRow">start from 1. player column header distinct</param>
        private async Task<(bool isRecorded, bool isStopWhenFound, List<ITableElementHandle> clickCellsElements, Dictionary<int, ICyvovelTableElement> clickCellsOnPlayer, bool isInnerElementNotFound)> FindCellsAsync(string rowFindBy, string idHeader, bool isStopWhenFound, List<string> headers, List<string> commonColumns, Dictionary<string, string> recordedRow, Dictionary<string, MatchOperator> operatorsByColumn, CellData playCell, int tableHeight, CancellationToken token)
        {
            // Live cell handles to act on. In stop mode the method returns after the first usable
            // matching row; otherwise every matching row adds its cells here and nothing is
            // clicked.
            List<ITableElementHandle> clickCells = new List<ITableElementHandle>();
            Dictionary<int, ICyvovelTableElement> clickCellsOnPlayer = new Dictionary<int, ICyvovelTableElement>();
            bool isInnerElementNotFound = false;
            // Candidate rows come from the wrapper's element through the strategy XPath built by
            // GetFindByAccordingToStrategy. A null result counts as no rows.
            var findPlayerRows = _cyvovelTableElementWrapper.Element.FindElements(rowFindBy) ?? new List<ICyvovelTableElement>();
            logger.Debug(LogCyvovelContext.EmptyContext, "=== Found {0} rows", findPlayerRows.Count);


            if (!findPlayerRows.Any())
            {
                return (false, isStopWhenFound, clickCells, clickCellsOnPlayer, isInnerElementNotFound);
            }

            // Zero-based position among the candidate rows. It has to advance on every skip path,
            // because the mismatch key and the last-row test in the not-found filter both depend
            // on it.
            int rowCount = 0;
            foreach (var foundRow in findPlayerRows)
            {
                List<ICyvovelTableElement>? rowCells;
                if (IsRowGroupingMode(_tableData))
                {
                    // Row grouping mode: cells are grouped by parent rows
                    string groupId = foundRow.GetAttribute(_tableData.RowGroupingAttribute, string.Empty);
                    // A row without the grouping attribute cannot be tied to its cells, so it is
                    // skipped.
                    if (string.IsNullOrEmpty(groupId))
                    {
                        logger.Debug(LogCyvovelContext.EmptyContext, "=== RowGrouping: row[{0}] missing @{1} attribute, skipping", rowCount, _tableData.RowGroupingAttribute);
                        rowCount++;
                        continue;
                    }

                    // The group value fills the {id} placeholder and cells are searched across the
                    // whole table. Example: group "g7" turns ".//td[@grp='{id}']" into
                    // ".//td[@grp='g7']".
                    string cellsXpath = _tableData.CellsByGroupingXpath.Replace("{id}", groupId);
                    rowCells = _cyvovelTableElementWrapper.Element.FindElements(cellsXpath)?.ToList();
                    logger.Debug(LogCyvovelContext.EmptyContext, "=== RowGrouping: row[{0}] groupId={1}, cells matched={2}", rowCount, groupId, rowCells?.Count ?? 0);
                }
                else
                {
                    // Without grouping, cells are searched inside the row itself with the
                    // configured cell XPath.
                    rowCells = foundRow.FindElements(_tableData.GetCellsInARow)?.ToList();
                    if (rowCells == null)
                    {
                        rowCount++;
                        continue;
                    }

                    // Extension cells are merged in before the cell count is checked, so a row
                    // split across two row elements can reach the header count.
                    if (rowCells.Any() && _tableData.RowExtensionXpath != null)
                    {
                        AddExtensionColumns(foundRow, rowCells);
                    }
                }

                // && binds tighter than ||. The row is skipped when it has no cells, when
                // IgnoreMissingCells is on and it has more cells than headers, or when that flag
                // is off and it has fewer. Example with 5 headers and 4 cells: skipped normally,
                // kept under IgnoreMissingCells, where GetPlayerRow fills the fifth column with an
                // empty string.
                if (rowCells == null || _ruleObject?.TableData?.IgnoreMissingCells == true && rowCells.Count > headers.Count || !(_ruleObject?.TableData?.IgnoreMissingCells == true) && headers.Count > rowCells.Count)
                {
                    // The Player headers contain more cells than this row. this happens when some cells don't appear in the DOM
                    // due to bug or limited rendering window of certain tables that renders only few rows in DOM and recycles tags.
                    rowCount++;
                    continue;
                }

                // -1 means no cell is dropped. GetPlayerRow removes the cell at this index from
                // the text list only, not from rowCells.
                int removeCellAtIndex = -1;

                // Remove first column because in some web tables the first column may contain a check box or additional buttons
                if ((_ruleObject?.TableData?.IgnoreMissingCells == true && rowCells.Count == headers.Count + 1) || (!(_ruleObject?.TableData?.IgnoreMissingCells == true) && headers.Count + 1 == rowCells.Count))
                {
                    // Example with 5 headers and 6 cells: under RemoveFirstColumn, the first cell
                    // is dropped only if nothing inside it matches
                    // RemoveFirstColumnIfNodesNotFound. If something matches, no cell is dropped.
                    if (_tableData.RemoveFirstColumn)
                    {
                        ICyvovelTableElement? firstChildElement = rowCells[0].FindElement(_tableData.RemoveFirstColumnIfNodesNotFound);
                        if (firstChildElement == null)
                        {
                            removeCellAtIndex = 0;
                        }
                    }
                    else
                    {
                        // Without RemoveFirstColumn, the extra cell is taken to be the last one in
                        // the row.
                        removeCellAtIndex = rowCells.Count - 1;
                    }
                }

                // Texts are read in row order, so after the optional removal index i lines up with
                // header i.
                var rowText = GetTextCells(rowCells, _tableData.UseJavascriptForTextExtraction);

                //To find row, create dictionary. Key - header and value - row value
                var playerRow = GetPlayerRow(headers, rowText, removeCellAtIndex);

                bool isMatching;
                Dictionary<string, ColumnMismatchInfo>? mismatchInfo;
                // Decides when a row counts as matching. _tableData.FindRowStrategy may already
                // have been switched to ByKeyColumn by GetFindByAccordingToStrategy for
                // selected-value list actions.
                switch (_tableData.FindRowStrategy)
                {
                    case FindRowStrategy.ByKeyColumn:
                        //For the id column should compare only exact results
                        isMatching = CompareRecorderVsPlayerIdColumn(recordedRow, playerRow, idHeader, operatorsByColumn);
                        // Stop mode follows the match result here, so a matching row always stops
                        // the scan. The value left after the last row is handed back to the
                        // caller, which keeps it.
                        isStopWhenFound = isMatching;
                        break;

                    case FindRowStrategy.ByRowNumber:
                        // The row XPath already points at one row number, so every row it returns
                        // is taken as a match and stop mode is forced on.
                        isMatching = true;
                        isStopWhenFound = true;
                        break;

                    case FindRowStrategy.ByMatchingValues:
                    default:
                        string ignoredColumn = null;
                        logger.Debug(LogCyvovelContext.EmptyContext, "=== player row value: " + playerRow.GetValueOrDefault("Product Name"));
                        // The selected column is left out only under the attribute input strategy,
                        // with ShouldIgnoreSelectedCellOnRowCompare on and a build strictly newer
                        // than the version shown. Its name comes from the fieldName variable and
                        // stays null when that variable is absent.
                        if (_tableData.FindInputStrategy == FindInputStrategy.ByAttribute && (_tableData.ShouldIgnoreSelectedCellOnRowCompare && CustomVersionComparer.Compare(Instruction.scriptBuilderVersion, "25.12.00") == VersionComparisonResult.Greater))
                        {
                            ignoredColumn = Instruction.Variables.FirstOrDefault(v => v.Name == "fieldName")?.Value;
                        }
                        (isMatching, mismatchInfo) = CompareRecorderVsPlayerRow(recordedRow, playerRow, commonColumns, operatorsByColumn, ignoredColumn);
                        if (mismatchInfo != null && mismatchInfo.Count > 0)
                        {
                            if (mismatchColumns == null)
                            {
                                mismatchColumns = new Dictionary<string, Dictionary<string, ColumnMismatchInfo>>();
                            }
                            // Mismatches are keyed by a 1-based position, so the third candidate
                            // row gives "3".
                            var rowIndex = (rowCount + 1).ToString();
                            // Store the actual row index (from data-row-index, etc.) instead of incremental count
                            // When mapping back to recorded row, we need the real row index, not the player's incremental position
                            if (_ruleObject?.TableData?.AttrRealIndexInRow != null)
                            {
                                try
                                {
                                    // The attribute is read with the positional key as the
                                    // default. Example: a value of "7" gives 7, or 6 when the
                                    // rule's ShouldHeaderStartIndex is set.
                                    int realRowIndex = int.Parse(foundRow.GetAttribute(_ruleObject.TableData.AttrRealIndexInRow, rowIndex));
                                    if (_ruleObject.TableData.ShouldHeaderStartIndex)
                                    {
                                        realRowIndex--;
                                    }

                                    rowIndex = realRowIndex.ToString();
                                }
                                catch (Exception)
                                {
                                    // A value int.Parse rejects is stored as the raw attribute
                                    // text, without the header adjustment.
                                    rowIndex = foundRow.GetAttribute(_ruleObject.TableData.AttrRealIndexInRow, rowIndex);
                                }
                            }
                            // Keyed by row, so a later row with the same key, for instance from a
                            // rescan after scrolling, replaces the earlier entry.
                            mismatchColumns[rowIndex] = mismatchInfo;
                        }
                        break;
                }

                //clickCells has found
                if (isMatching)
                {
                    //Make a copy
                    var prevClickCells = clickCells.ToList();
                    // The copy lets a not-found error for this row roll clickCells back to what
                    // earlier rows had added.
                    try
                    {
                        logger.Debug(LogCyvovelContext.EmptyContext, "=== Found same as recorded row");
                        // When the first cell was removed, the text list is one shorter than
                        // rowCells, and GetPlaybackIndex then adds 1 so the index points into
                        // rowCells. Example: header index 2 maps to rowCells[3].
                        bool useSelectedCellIndex = removeCellAtIndex == 0;

                        // Checks if should choose the selected by click cell index
                        int playbackCellIndex = GetPlaybackIndex(playCell, rowText, headers, _ruleObject?.TableData?.SelectedColumnIndex, useSelectedCellIndex);

                        // A cell equal to one already chosen is not taken again, and such a row
                        // just moves on to the next.
                        if (!clickCellsOnPlayer.Values.Contains(rowCells[playbackCellIndex]))
                        {
                            // Row key: its count of preceding siblings, or the AttrIndexInRow
                            // value when that attribute is configured.
                            int trIndex = GetIndexTrByCell(foundRow);

                            // Make key-value pair of row id and cell
                            clickCellsOnPlayer[trIndex] = rowCells[playbackCellIndex];

                            //This cell will be click cell after approval
                            var xpath = clickCellsOnPlayer[trIndex].GetXpath();

                            logger.Debug(LogCyvovelContext.EmptyContext, "ShouldGoToUpperNode: " + _tableData.ShouldGoToUpperNode);
                            // Goes to the parent only when ShouldGoToUpperNode is set, the rule
                            // does not turn it off, the cell to play has no value, and neither
                            // SelectedCellXPath nor NonPersistedIdCellsXpath is set.
                            if (_tableData.ShouldGoToUpperNode &&
                                (!(_ruleObject?.TableData?.ShouldGoToUpperNode==false) && string.IsNullOrEmpty(playCell.Value)
                                && string.IsNullOrEmpty(_tableData.SelectedCellXPath) && string.IsNullOrEmpty(_tableData.NonPersistedIdCellsXpath)))
                            {
                                // "/.." moves the XPath from the cell to its parent node.
                                xpath += "/..";
                            }
                            
                            // The snapshot cell's XPath is resolved again on the live element.
                            // First throws when nothing matches, and that exception is not the
                            // not-found type the catch below filters on.
                            var findElement = _cyvovelTableElementWrapper.LiveElement.FindElements(xpath).First();
                            string id = findElement.GetAttribute("id");

                            logger.Info(LogCyvovelContext.EmptyContext, "trying to find element by rule data from the local files.");


                            if (_ruleObject != null && _ruleObject.TableData != null)
                            {
                                if (findElement != null && _ruleObject.TableData.ConditionOnCellWrongMatch != null)
                                {

                                    // When the rule defines ConditionOnCellWrongMatch and the cell
                                    // holds an element matching it, the row is rejected even
                                    // though its values matched, and the scan goes on with the
                                    // next row.
                                    var elements = findElement.FindElements(_ruleObject.TableData.ConditionOnCellWrongMatch);
                                    if (elements != null && elements.Count > 0)
                                    {
                                        var wrongMatchElementId = elements.First().GetAttribute("id");
                                        logger.Debug(LogCyvovelContext.EmptyContext, "=== Cell in this row does not meet the condition: " + _ruleObject.TableData.ConditionOnCellWrongMatch);
                                        rowCount++;
                                        continue;
                                    }
                                }
                            }




                            // Every live element the XPath matches is appended; later steps act on
                            // the first one.
                            clickCells.AddRange(_cyvovelTableElementWrapper.LiveElement.FindElements(xpath));

                            // Collect-only mode: the row's cells are kept and the scan goes on
                            // without scrolling or clicking. FindCellInTable decides at end of
                            // data what to do with the collection.
                            if (!isStopWhenFound)
                            {
                                rowCount++;
                                continue;
                            }

                            // When the rule has table data, it decides both scroll directions,
                            // even where _tableData says otherwise.
                            bool scrollHorizontally = _ruleObject?.TableData != null ? _ruleObject.TableData.ScrollHorizontally : _tableData.ScrollHorizontally;
                            bool scrollVertically = _ruleObject?.TableData != null ? _ruleObject.TableData.ScrollVertically : _tableData.ScrollVertically;
                            logger.Debug(LogCyvovelContext.EmptyContext, "=== find cell");
                            await ScrollIntoRowByCellAsync(clickCells.First(), scrollVertically, scrollHorizontally, token);
                            await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(_tableData.WaitTimeAfterScrolling, token);
                            // Scroll, wait the configured settle time, then click, so the click
                            // happens after the view has moved.
                            await ClickOnCellAsync(clickCells, tableHeight, scrollVertically, scrollHorizontally, token);

                            //Once click occured, check if input/link appear inside the cell
                            try
                            {
                                // The recorded inner XPath is used when either setting asks for it
                                // and some recorded cell carries one. Otherwise the configured
                                // ElementInsideCellXpath is used when it is set.
                                if (_tableData.UseElementInsideCellXpathFromRecording || // In SAP components, it should use the assertable element inside cell xpath that was used during recording
                                    _ruleObject?.TableData?.UseElementInsideCellXpathFromRecording == true)
                                {
                                    if (Instruction.TableRowData.Any(x => x.ElementInsideCellXpath != null))
                                    {
                                        // The leading dot makes the recorded path relative to the
                                        // cell: "/span[1]" becomes "./span[1]" and "//a" becomes
                                        // ".//a". It is taken from the first recorded cell that
                                        // has one.
                                        var elementInsideCellXpath = "." + Instruction.TableRowData.First(x => x.ElementInsideCellXpath != null).ElementInsideCellXpath;

                                        try
                                        {
                                            if (clickCells.Count > 0)
                                            {
                                                var firstCellElement = clickCells[0];
                                                var firstCellId = firstCellElement.GetAttribute("id") ?? "no-id";
                                                var firstCellTag = firstCellElement.TagName;
                                                logger.Info(LogCyvovelContext.EmptyContext, $"First element in clickCellsElements - Tag: {firstCellTag}, ID: {firstCellId}");
                                            }
                                        }
                                        catch { }

                                        // The cell handle is replaced by the inner element, so the
                                        // caller acts on that element rather than on the cell.
                                        clickCells[0] = clickCells.First().FindElement(elementInsideCellXpath);
                                    }
                                    else if (_tableData.ElementInsideCellXpath != null)
                                    {
                                        FindElementInsideCell(clickCells);
                                    }
                                }
                                else if (_tableData.ElementInsideCellXpath != null)
                                {
                                    FindElementInsideCell(clickCells);
                                }
                            }
                            catch (TableElementNotFoundException)
                            {
                                // A missing inner element still returns the row as matched, with
                                // isInnerElementNotFound set; FindCellInTable passes that flag on
                                // as the last tuple item.
                                isInnerElementNotFound = true;
                                return (isMatching, isStopWhenFound, clickCells, clickCellsOnPlayer, isInnerElementNotFound);
                            }

                            return (isMatching, isStopWhenFound, clickCells, clickCellsOnPlayer, isInnerElementNotFound);
                        }
                    }
                    catch (TableElementNotFoundException) when (rowCount < findPlayerRows.Count - 1)
                    {
                        // The catch filter lets only rows before the last candidate recover from a
                        // not-found error. Example with 10 rows: rowCount 0 to 8 recover, 9 does
                        // not. Clearing clickCellsOnPlayer drops every collected entry, not only
                        // this row's.
                        isMatching = false;
                        clickCells = prevClickCells;
                        clickCellsOnPlayer.Clear();
                    }
                }
                rowCount++;
            }
            // No row stopped the scan. Cells collected in collect-only mode are still returned,
            // together with the last stop-mode value.
            return (false, isStopWhenFound, clickCells, clickCellsOnPlayer, isInnerElementNotFound);
        }

        /// <summary>
        /// Replaces the first found cell with the element inside it found by ElementInsideCellXpath
        /// </summary>
        /// <param name="clickCells">found cells</param>
        private void FindElementInsideCell(List<ITableElementHandle> clickCells)
        {
            // Logging before and after the swap is best effort and its errors are swallowed. The
            // swap itself is not guarded, so a missing inner element propagates to the caller's
            // not-found handler.
            try
            {
                if (clickCells.Count > 0)
                {
                    logger.Info(LogCyvovelContext.EmptyContext, "Element before ElementInsideCellXpath:");
                    var firstCellElement = clickCells[0];
                    var firstCellId = firstCellElement.GetAttribute("id") ?? "no-id";
                    var firstCellTag = firstCellElement.TagName;
                    logger.Info(LogCyvovelContext.EmptyContext, $"First element in clickCellsElements - Tag: {firstCellTag}, ID: {firstCellId}");
                }
            }
            catch { }

            // Sometimes the value is selected without clicking the cell itself,
            // so a specific element in the cell has to be used.
            _tableData.ElementInsideCellXpath = GetElementInsideCellXpath();

            // The cell handle at position 0 is replaced by the element found inside it with the
            // variable-substituted XPath.
            clickCells[0] = clickCells.First().FindElement(_tableData?.ElementInsideCellXpath);

            try
            {
                if (clickCells.Count > 0)
                {
                    logger.Info(LogCyvovelContext.EmptyContext, "Element after ElementInsideCellXpath:");
                    var linkElement = clickCells[0];
                    var linkId = linkElement.GetAttribute("id") ?? "no-id";
                    var linkTag = linkElement.TagName;
                    logger.Info(LogCyvovelContext.EmptyContext, $"First element in clickCellsElements - Tag: {linkTag}, ID: {linkId}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Get header cell values from the webtable
        /// </summary>
        /// <returns>Collection of headers values</returns>
        private List<string> GetHeaders( string attrIndexOfHeaderToSortXpath, string removeStringFromColumnsOnComparisonRegex, bool useTableDataForRemoveHiddenChildren)
        {
            // Hidden children are removed first so their text does not enter the header labels.
            // The labels are then read in document order, or ordered by the given attribute when
            // one is set.
            RemoveHiddenChildrenFromHeaders(useTableDataForRemoveHiddenChildren);
            ICollection<string> headers = attrIndexOfHeaderToSortXpath != null ? _cyvovelTableElementWrapper.Element.FindSortedElementsText(_tableData.PlayerHeaderXpath, attrIndexOfHeaderToSortXpath) : _cyvovelTableElementWrapper.Element.FindElementsText(_tableData.PlayerHeaderXpath);

            // Trims the same substrings from page headers that FindCellInTable trims from recorded
            // headers.
            if (removeStringFromColumnsOnComparisonRegex != null)
            {
                headers = headers.Select(s => Regex.Replace(s, removeStringFromColumnsOnComparisonRegex, string.Empty)).ToList();
            }

            //Trim() - clear string data from empty spaces at the begining and at the end. also replace escape symbols with empty space
            var normalizedHeaders = headers.Select(x => x.Replace("&nbsp;", " ").Replace("\r\n", "").Trim()).ToList();

            // Repeats are numbered in document order, the first left unchanged. Example: "Name",
            // "Qty", "Qty", "Qty" become "Name", "Qty", "Qty1", "Qty2". With
            // ShouldIncludeEmptyHeaders, three empty headers become "", "1" and "2".
            var groupedBy = normalizedHeaders.GroupBy(x => x).Where(g => g.Count() > 1);
            foreach (var header in groupedBy.Where(x => !string.IsNullOrEmpty(x.Key) || _tableData.ShouldIncludeEmptyHeaders))
            {
                int dupsCount = 0;
                for (int i = 0; i < normalizedHeaders.Count; i++)
                {
                    if (normalizedHeaders[i] == header.Key)
                    {
                        if (dupsCount > 0)
                        {
                            normalizedHeaders[i] += dupsCount;
                        }
                        dupsCount++;
                    }
                }
            }

            return normalizedHeaders;
        }

        /// <summary>
        /// Decides whose hidden-children conditions apply to header elements: _tableData's for the
        /// one rule id once the fallback flag is passed, otherwise the rule's when the rule asks
        /// for removal. Nothing is removed when there is no rule object.
        /// </summary>
        private void RemoveHiddenChildrenFromHeaders(bool useTableDataForRemoveHiddenChildren = false)
        {
            //For columns if need remove hidden children (for example Syncfusion, columns with display none)
            //After any scroll the tableElement has changed
            var headersElements = _cyvovelTableElementWrapper.Element.FindElements(_tableData.PlayerHeaderXpath)?.ToList();
            // Without header elements there is nothing to clean.
            if (headersElements == null)
            {
                return;
            }
            // The one-element array makes this a plain equality test on the rule id; the
            // non-short-circuit & gives the same result as && for these bools.
            if (new string[] { "9f8c47e7-9b23-4674-b45b-899c2f765690" }.Contains(_ruleId) & useTableDataForRemoveHiddenChildren)
            {
                if (_tableData.RemoveHiddenChildren)
                {
                    headersElements.ForEach(element =>
                    {
                        //The element can be inside another iframe
                        element.RemoveHiddenChildren(_tableData.GetRemoveHiddenChildrenConditions());
                    });
                }
            }
            else
            {
                if (_ruleObject != null && _ruleObject.TableData.RemoveHiddenChildren)
                {
                    headersElements.ForEach(element =>
                    {
                        //The element can be inside another iframe
                        element.RemoveHiddenChildren(_ruleObject.TableData.GetRemoveHiddenChildrenConditions());
                    });
                }
            }
        }

        /// <summary>
        /// Gets the header by which the table rows should be filtered when we need to find the row which has the same value as recorded for that column.
        /// </summary>
        /// <returns>empty string if not found</returns>
        private string? GetIdHeader(List<CellData> recordRowData)
        {
            // Only a selected-value variable marked as a confirmed expression counts here.
            var selectedValueVariable = Instruction.Variables.FirstOrDefault(v => v.Name == "selectedValue" && v.IsConfirmedExpression);
            // this is about complex inputs, like dropdowns and autocompletes where we need to locate the one that matches the recorded value
            // so we want to search it under the appropriate table column.
            if (selectedValueVariable != null && (Instruction.ActionType == PlayableScriptWebActionType.LIST_SELECT_ITEM_BY_VALUE ||
                                                  Instruction.ActionType == PlayableScriptWebActionType.LIST_SELECT_ITEM_BY_KEY_VALUE_PAIR))
            {
                // For selected-value list actions, the selected cell's column is where the
                // recorded value is looked for. The result is never null; every path falls back to
                // an empty string.
                return recordRowData.FirstOrDefault(r => r.IsSelected)?.Header ?? "";
            }

            // Under ByKeyColumn, the column of the cell flagged as the id cell is used.
            if (_tableData.FindRowStrategy == FindRowStrategy.ByKeyColumn)
            {
                return recordRowData.FirstOrDefault(r => r.IsIdCell)?.Header ?? "";
            }

            return "";
        }

        /// <summary>
        /// Returns -1 when the header is not on the page, which the ByKeyColumn templates then
        /// receive as the index.
        /// </summary>
        private int GetHeaderColumnIndex(List<string> headers, string header)
        {
            return headers.IndexOf(header);
        }

        /// <summary>
        /// Intersect yields distinct recorded headers in recorded order that also appear among the
        /// page headers. Example: recorded "A", "B", "A", "C" and page "C", "A" give "A", "C".
        /// </summary>
        private List<string> GetCommonColumns(List<string> headers, List<CellData> cellData, bool shouldIncludeEmptyHeaders = false)
        {
            if (shouldIncludeEmptyHeaders)
            {
                return cellData.Select(c => c.Header).ToList().Intersect(headers).ToList();
            }

            // Without ShouldIncludeEmptyHeaders, null or empty headers are dropped after the
            // intersection.
            return cellData.Select(c => c.Header).ToList().Intersect(headers).Where(h => !string.IsNullOrEmpty(h)).ToList();
        }

        /// <summary>
        /// Builds the XPath that selects candidate rows. For selected-value list actions it also
        /// switches the shared strategy to ByKeyColumn, which FindCellsAsync then uses for the
        /// comparison.
        /// </summary>
        private string GetFindByAccordingToStrategy(List<CellData> recordRowData, CellData recordedCell, int headerIndex)
        {
            string rowFindBy = string.Empty;

            var selectedValueVariable = Instruction.Variables.FirstOrDefault(v => v.Name == "selectedValue" && v.IsConfirmedExpression);

            if (selectedValueVariable != null && (Instruction.ActionType == PlayableScriptWebActionType.LIST_SELECT_ITEM_BY_VALUE ||
                                                                        Instruction.ActionType == PlayableScriptWebActionType.LIST_SELECT_ITEM_BY_KEY_VALUE_PAIR))
            {
                //Separately for selects
                //The selectedValue variable holds the value of the item that was selected

                var value = EscapeXPathText(selectedValueVariable.FinalValue);
                // The placeholder is replaced together with its quotes, because EscapeXPathText
                // supplies its own quoting. Example: O'Neil turns "//tr[td='{selectedValue}']"
                // into "//tr[td=concat('O', "'", 'Neil')]".
                rowFindBy = _tableData?.PlayerRowXpath?.Replace("'{selectedValue}'", value);
                // The switch is written to the shared settings and stays in effect for later calls
                // on this instance.
                _tableData.FindRowStrategy = FindRowStrategy.ByKeyColumn;
                return rowFindBy;
            }
            switch (_tableData.FindRowStrategy)
            {
                case FindRowStrategy.ByKeyColumn:
                    // Null when no recorded cell is flagged as the id cell.
                    string idRecordedValue = recordRowData.FirstOrDefault(r => r.IsIdCell)?.Value;

                    //In case you we need to find by key value and there is no key value in th erecorded cell(non persisted
                    //overwrite rowFindBy by nonPersistedIdCellXpath and take purely by index.....
                    if (string.IsNullOrEmpty(idRecordedValue))
                    {
                        if (Instruction.NonPersistedRowTableIndex.HasValue)
                        {
                            // {columnIndex} receives a 1-based column number, so a header index of
                            // 2 gives 3. {emptyIdCellsIndex} receives the recorded non-persisted
                            // row index.
                            rowFindBy =
                                _tableData.NonPersistedRowByIndexXpath?.Replace("{columnIndex}", (headerIndex + 1).ToString())
                                    .Replace("{emptyIdCellsIndex}", Instruction.NonPersistedRowTableIndex.ToString());
                            break;
                        }
                    }

                    // {index} receives the zero-based header index. {offset} becomes "0" when the
                    // countColumnsInFirstTable variable equals "1" and "1" otherwise. The recorded
                    // id value is inserted unescaped, and a null value removes the placeholder.
                    if (_tableData.PlayerRowIdColumnXpath != null)
                    {
                        // Replace the recorded value placeholder with actual value
                        rowFindBy = _tableData.PlayerRowIdColumnXpath?.Replace("{index}", (headerIndex).ToString())
                            .Replace("{offset}", Instruction.Variables.FirstOrDefault(v => v.Name == "countColumnsInFirstTable")?.Value == "1" ? "0" : "1")
                            .Replace("{idRowRecordedValue}", idRecordedValue);
                    }
                    else
                    {
                        // Escape the recorded value properly for XPath
                        var escapedLocationValue = EscapeXPathText(idRecordedValue);

                        // Replace the recorded value placeholder with properly escaped value
                        rowFindBy = _tableData?.PlayerRowXpath?.Replace("'{selectedValue}'", escapedLocationValue);
                    }

                    break;

                case FindRowStrategy.ByRowNumber:
                    // The configured row number is shifted by one when indexes count the header
                    // row.
                    int rowNumber = _tableData.FindRowNumber;
                    if (_tableData.ShouldHeaderStartIndex)
                    {
                        // Example: FindRowNumber 3 becomes 4 under ShouldHeaderStartIndex.
                        rowNumber++;
                    }
                    // Without LastRowXpath, this strategy leaves the XPath empty.
                    if (_tableData?.LastRowXpath != null)
                    {
                        // "last()" is replaced by the number, otherwise a positional predicate is
                        // appended. Example with row 4: "//tbody/tr[last()]" becomes
                        // "//tbody/tr[4]", and "//tbody/tr" becomes "//tbody/tr[4]".
                        if (_tableData?.LastRowXpath.IndexOf("last()") > -1)
                            rowFindBy = _tableData?.LastRowXpath.Replace("last()", rowNumber.ToString());
                        else
                            rowFindBy = _tableData?.LastRowXpath + "[" + rowNumber.ToString() + "]";
                    }
                    break;

                case FindRowStrategy.ByMatchingValues:
                default:
                    // The recorded value goes into the template only when the cell is both
                    // selected and enabled; otherwise the literal '' is inserted.
                    string location = recordedCell.IsSelected && recordedCell.IsEnabled ? EscapeXPathText(recordedCell.Value) : "'" + string.Empty + "'";
                    rowFindBy = _tableData?.PlayerRowXpath?.Replace("'{selectedValue}'", location);
                    break;
            }

            // A missing template yields an empty string rather than null.
            return rowFindBy ?? "";
        }

        /// <summary>
        /// Strips one pair of doubled or single enclosing quotes. Example: "''abc''" gives "abc",
        /// "'abc'" gives "abc", "''" gives an empty string, and "'a" stays as it is.
        /// </summary>
        private static string RemoveEnclosingQuotes(string input)
        {
            if (input.Length >= 4)
            {
                // Check if input starts with '' and ends with ''
                if (input.StartsWith("''") && input.EndsWith("''"))
                {
                    return input.Substring(2, input.Length - 4);
                }
            }

            if (input.Length >= 2)
            {
                // Check if input starts with ' and ends with '
                if (input.StartsWith("'") && input.EndsWith("'"))
                {
                    return input.Substring(1, input.Length - 2);
                }
            }
            return input;
        }

        /// <summary>
        /// Escapes special characters in XPath text for use in expressions
        /// </summary>
        /// <param name="text">The text to escape</param>
        /// <returns>Properly escaped XPath text</returns>
        public static string EscapeXPathText(string text)
        {
            try
            {
                // Empty input returns an empty string with no quotes around it.
                if (string.IsNullOrEmpty(text))
                {
                    return "";
                }

                // Enclosing quotes go first, so an already quoted value is not quoted twice.
                text = RemoveEnclosingQuotes(text);

                // XPath string literals cannot escape a quote, so the text is split at each single
                // quote and rejoined with concat. Example: "it's" gives concat('it', "'", 's').
                // Any quote produces at least two parts, which concat needs.
                if (text.Contains("'"))
                {
                    // Split the string by single quotes and create concat expression
                    var parts = text.Split('\'')
                        .Select(part => $"'{part}'")
                        .ToList();

                    // Join parts with concat function
                    return "concat(" + string.Join(", \"'\", ", parts) + ")";
                }

                // Text without single quotes is simply wrapped in them.
                return $"'{text}'";
            }
            catch (Exception)
            {
                // On any failure the text is returned in single quotes as it stands.
                return $"'{text}'";
            }
        }


        /// <summary>
        /// Convert recordRowData to dictionary
        /// </summary>
        /// <param name="cellsData"></param>
        /// <returns></returns>
        private Dictionary<string, string> ParseToDictionary(List<CellData> cellsData)
        {
            // Cells with an empty header are left out; a null value becomes an empty string. A
            // header that appears twice makes ToDictionary throw.
            return cellsData.Where(c => !string.IsNullOrEmpty(c.Header))
                .Select(c => new KeyValuePair<string, string>(c.Header, c.Value))
                .ToDictionary(c => c.Key ?? string.Empty, c => c.Value ?? string.Empty);
        }

        /// <summary>
        /// Convert recordRowData to dictionary mapping column to operator
        /// </summary>
        /// <param name="cellsData"></param>
        /// <returns></returns>
        private static Dictionary<string, MatchOperator> ParseToOperatorDictionary(List<CellData> cellsData)
        {
            // Same keys as ParseToDictionary, so both maps can be read with any header present in
            // the recorded row.
            return cellsData.Where(c => !string.IsNullOrEmpty(c.Header))
                .ToDictionary(c => c.Header, c => c.MatchOperator);
        }

        /// <summary>
        /// Returns the scrollHeight JS property of the current table element
        /// </summary>
        /// <returns>table height</returns>
        private int GetTableHeight()
        {
            // scrollHeight is the full scrollable height, and callers scroll by it to move a whole
            // table's worth at a time.
            var scrollHeight = _cyvovelTableElementWrapper.LiveElement.GetDomProperty("scrollHeight");
            if (scrollHeight == null)
            {
                // A missing property falls back to 200.
                return 200;
            }

            // A non-numeric value makes Int32.Parse throw FormatException.
            return Int32.Parse(scrollHeight);
        }

        /// <summary>
        /// Gets the row count from the rows tags. For example, if there's an attribute name this
        /// function will count the rows with the name. These rows could be display:none, thus
        /// the value will start from 1.
        /// </summary>
        /// <returns>count of rows</returns>
        private int GetCountRows()
        {
            int countRows = 0;
            try
            {
                // Without a count attribute in either source, rows are counted by XPath on the
                // live element.
                if (_tableData.AttrCountRowsInTable == null && _ruleObject?.TableData.AttrCountRowsInTable == null)
                {
                    // In row-grouping mode without a rows count attribute, the "real" row count is the
                    // number of parent rows (i.e., elements matching PlayerRowXpath).
                    if (IsRowGroupingMode(_tableData) && !string.IsNullOrEmpty(_tableData.PlayerRowXpath))
                    {
                        // PlayerRowXpath must be set for this branch; otherwise the count falls
                        // through to the generic count XPath below.
                        countRows = _cyvovelTableElementWrapper.LiveElement.FindElements(_tableData.PlayerRowXpath).Count();
                        logger.Debug(LogCyvovelContext.EmptyContext, "=== RowGrouping countRows (via PlayerRowXpath): {0}", countRows);
                        return countRows;
                    }

                    // The count XPath comes from the table data and rows are counted on the live
                    // element.
                    string countRowsXpath = _tableData.GetCountRowsXpath();
                    countRows = _cyvovelTableElementWrapper.LiveElement.FindElements(countRowsXpath).Count();
                    logger.Debug(LogCyvovelContext.EmptyContext, "=== countRows (via CountRowsXpath '{0}'): {1}", countRowsXpath, countRows);
                    return countRows;
                }

                // _tableData's attribute name takes precedence over the rule's.
                var attribute = _tableData.AttrCountRowsInTable ?? _ruleObject?.TableData.AttrCountRowsInTable;

                // The attribute on the live table is preferred. Otherwise the first element
                // carrying it in the snapshot is used, with "1" as the fallback value.
                var liveAttrCountRowsInTable = _cyvovelTableElementWrapper.LiveElement.GetDomAttribute(attribute) ?? _cyvovelTableElementWrapper.HTMLElement.SelectSingleNode($".//*[@{attribute}]")?.GetAttributeValue(attribute, "1");

                var liveAttrAriaRowCount = _cyvovelTableElementWrapper.LiveElement.GetDomAttribute(attribute) ?? _cyvovelTableElementWrapper.HTMLElement.SelectSingleNode(".//*[@aria-rowcount]")?.GetAttributeValue("aria-rowcount", "1");
                // When neither source has the attribute, every element matched by "//tr" is
                // counted instead.
                countRows = liveAttrCountRowsInTable != null ? Int32.Parse(liveAttrCountRowsInTable) : _cyvovelTableElementWrapper.LiveElement.FindElements("//tr").Count();
                logger.Debug(LogCyvovelContext.EmptyContext, "=== countRows Before sub 1: {0}", countRows);
                // Example: an attribute value of "51" with ShouldSub1FromCount set and no aria
                // value found gives 50. A count of exactly 1 is left as it is.
                if (liveAttrCountRowsInTable != null && _tableData.ShouldSub1FromCount)
                {
                    //Check if need to substract 1 from count of rows based on aria-rowcount
                    //For example, some tables contain aria-rowcount starting from 1, but they contain +1 row that is hidden
                    if (liveAttrAriaRowCount == null // If aria-rowcount is null ->previous row count is 0 -> substract 1
                        || liveAttrAriaRowCount != null && liveAttrAriaRowCount == liveAttrCountRowsInTable) // or aria-rowcount equals to the previous count of rows -> substract 1
                    {
                        if (countRows != 1)
                        {
                            countRows--;
                        }
                    }
                }

                // This also changes end-of-data detection in FindCellInTable for the rest of the
                // call.
                if (liveAttrCountRowsInTable == null)
                {
                    // the "RowsCountAttribute" does not exist on the element. Detection should fall back to comparing
                    // the counts of rows instead.
                    rowsCountAttributeExists = false;
                }

                logger.Debug(LogCyvovelContext.EmptyContext, "=== countRows: {0}", countRows);

            }
            catch (Exception ex)
            {
                // On failure, the error is logged and the count reached so far is returned, 0 if
                // nothing was parsed.
                logger.Error(ex, LogCyvovelContext.EmptyContext, "Exception getting row count");
            }
            return countRows;
        }

        /// <summary>
        /// Will get header name from the first cell that selected or from all cells that recorded and create dictionary <br></br>
        /// key - header(Column name) , value - row value
        /// </summary>
        /// <param name="headers">play headers</param>
        /// <param name="cells">play cells</param>
        /// <param name="indexOfCellToRemove">First column of every webtable is column where are check box or new window, and to confirm that </param>
        /// <returns></returns>
        private Dictionary<string, string> GetPlayerRow(List<string> headers, List<CellData> cells, int indexOfCellToRemove = -1)
        {
            // Removes from the caller's list itself, so the text list passed to GetPlaybackIndex
            // afterwards is one shorter as well.
            if (indexOfCellToRemove != -1)
            {
                cells.RemoveAt(indexOfCellToRemove);
            }

            Dictionary<string, string> headerAndCell = new Dictionary<string, string>();
            // Pairs headers and cells by position. Example: headers "Name", "Qty" and cells "Pen",
            // "4" give Name=Pen and Qty=4.
            for (int i = 0; i < headers.Count; i++)
            {
                // A header seen again gets a suffix equal to the number of keys that already
                // contain its text. With keys "A" and "B", a second "A" becomes "A1".
                if (headerAndCell.ContainsKey(headers[i]))
                {
                    int count = headerAndCell.Count(kv => kv.Key.Contains(headers[i]));
                    headerAndCell.Add(headers[i] + count++, cells[i].Value);
                }
                else
                {
                    // Under IgnoreMissingCells, headers beyond the last cell map to an empty
                    // string.
                    string cellItem = _ruleObject?.TableData?.IgnoreMissingCells == true && i >= cells.Count() ? string.Empty : cells[i].Value;
                    headerAndCell.Add(headers[i], cellItem);
                }
            }

            return headerAndCell;
        }

        /// <summary>
        /// Compares the recorded and page rows column by column and collects every mismatch, with
        /// no early exit. The match result is true only when no common column differs.
        /// </summary>
        private (bool isMatching, Dictionary<string, ColumnMismatchInfo>? mismatchInfo) CompareRecorderVsPlayerRow(Dictionary<string, string> recorderRow, Dictionary<string, string> playerRow, List<string> commonColumns, Dictionary<string, MatchOperator> operatorsByColumn, string ignoredColumn)
        {
            // Dictionary to store information about mismatched columns
            Dictionary<string, ColumnMismatchInfo>? mismatchInfo = null;

            // Skips the ignored column and empty headers. A header in the list that is missing
            // from either map makes the indexer throw KeyNotFoundException.
            foreach (string header in commonColumns.Where(c => c != ignoredColumn && !string.IsNullOrEmpty(c)))
            {
                // Columns without a recorded operator compare with Equal.
                MatchOperator op = operatorsByColumn.GetValueOrDefault(header, MatchOperator.Equal);
                // Both sides are normalized before matching. Example: recorded "1 200 ₪" and page
                // "1200" both become "1200" and match under Equal.
                string recorded = RemoveNotAllowedSubstrings(recorderRow[header]);
                string current = RemoveNotAllowedSubstrings(playerRow[header]);

                // Unified match test with operator-aware semantics
                if (recorderRow[header] != null &&
                    !MatchOperatorHelper.MatchValues(recorded, current, op))
                {
                    if (recorderRow[header] != null && playerRow[header] != null)
                    {
                        logger.Info(LogCyvovelContext.EmptyContext, "Mismatch in cell value for header:" + header + ", recorded : " + recorderRow[header] + " current row: " + playerRow[header]);
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.EmptyContext, "Mismatch in cell value for header: " + header + ", one of them is null");
                    }

                    // Mismatch entries keep the raw, unnormalized values for reporting.
                    mismatchInfo ??= new Dictionary<string, ColumnMismatchInfo>();
                    mismatchInfo[header] = new ColumnMismatchInfo
                    {
                        ColumnName = header,
                        RecordedValue = recorderRow[header] ?? "",
                        CurrentValue = playerRow[header] ?? ""
                    };
                }
            }

            if (mismatchInfo != null)
            {
                return (false, mismatchInfo);
            }

            return (true, null);
        }

        /// <summary>
        /// Matches only the id column, with the same normalization and operator defaults as the
        /// full-row comparison. An id header missing from either map makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private bool CompareRecorderVsPlayerIdColumn(Dictionary<string, string> recorderRow, Dictionary<string, string> playerRow, string idHeader, Dictionary<string, MatchOperator> operatorsByColumn)
        {
            // Check specified id column with operator awareness
            MatchOperator op = operatorsByColumn.GetValueOrDefault(idHeader, MatchOperator.Equal);
            return MatchOperatorHelper.MatchValues(RemoveNotAllowedSubstrings(recorderRow[idHeader]), RemoveNotAllowedSubstrings(playerRow[idHeader]), op);
        }

        /// <summary>
        /// Go over all common columns and apply filter.Suppose one of the desired headers appears in the filter header section
        /// some of the common columns and take their place in the Xpath to the filter text box
        /// </summary>
        /// <param name="commonHeaders">desired headers which apper inside of the filter section headers</param>
        /// <returns></returns>
        private void FilterTable(List<string> commonHeaders, Dictionary<string, string> recordedRow)
        {
            // One filter box per common column. {header} in FiltersXpath is replaced by the column
            // name, and the recorded value is typed into the box.
            foreach (var header in commonHeaders)
            {
                var filterXpath = _tableData.FiltersXpath.Replace("{header}", header);

                IReadOnlyList<ITableElementHandle> filterElements = Engine.FindElements(filterXpath);
                // A filter is typed only when exactly one element matches; zero or several are
                // skipped silently.
                if (filterElements.Count == 1)
                {
                    filterElements[0].SendKeys(recordedRow[header]);
                }
            }

            // The submit button is clicked only when exactly one element matches its XPath.
            var sendFiltersButtons = Engine.FindElements(_tableData.SendFiltersButtons);
            if (sendFiltersButtons.Count == 1)
            {
                sendFiltersButtons[0].Click();
            }
        }

        /// <summary>
        /// Brings a cell into view. When a row XPath is set, the row is scrolled first, then the
        /// cell. With vertical scrolling off and a row XPath set, nothing is scrolled even if
        /// horizontal scrolling is on.
        /// </summary>
        private async Task ScrollIntoRowByCellAsync(ITableElementHandle cell, bool shouldScrollVerically = true, bool shouldScrollHorizontally = true, CancellationToken ct = default)
        {
            // In row-grouping mode, cells themselves are the row anchors — no separate parent to scroll to
            if (IsRowGroupingMode(_tableData))
            {
                return;
            }

            // Without a way from the cell to its row, the cell itself is scrolled into view if
            // either direction is allowed.
            if (string.IsNullOrEmpty(_tableData.RowFromCellXpath))
            {
                if (shouldScrollVerically || shouldScrollHorizontally)
                {
                    await ScrollIntoElementAsync(cell, ct);
                }
                return;
            }

            // The row is found from the cell by RowFromCellXpath.
            ITableElementHandle tr = cell.FindElement(_tableData.RowFromCellXpath);
            if (tr != null && shouldScrollVerically)
            {
                await ScrollIntoElementAsync(tr, ct);

                if (shouldScrollHorizontally)
                {
                    await ScrollIntoElementAsync(cell, ct);
                }
            }
        }

        /// <summary>
        /// Returns the row's index used as a key in FindCellsAsync. Without AttrIndexInRow this is
        /// the zero-based count of preceding siblings; with it, the parsed attribute value, or -1
        /// when the row is null.
        /// </summary>
        private int GetIndexTrByCell(ICyvovelTableElement parentTr)
        {
            if (_tableData.AttrIndexInRow == null)
            {
                return parentTr.GetPrecedingSiblingsCount();
            }

            if (parentTr != null)
            {
                // The attribute is read with "-1" as the default, and int.Parse throws on a
                // non-numeric value.
                return int.Parse(parentTr.GetAttribute(_tableData.AttrIndexInRow, "-1"));
            }

            return -1;
        }

        /// <summary>
        /// The index of the last tr in table
        /// </summary>
        /// <param name="isScrollToUp"></param>
        /// <returns></returns>
        private int GetIndexLastTr(bool isScrollToUp = false)
        {
            // The index attribute is chosen from AttrIndexInRow, then AttrRealIndexInRow, then the
            // rule's AttrRealIndexInRow.
            string? indexInRowValue = _tableData.AttrIndexInRow ?? _tableData.AttrRealIndexInRow ?? _ruleObject?.TableData?.AttrRealIndexInRow;
            if (indexInRowValue == null)
            {
                if (_tableData.LastRowXpath != null)
                {
                    // Without any index attribute, this returns how many rows LastRowXpath
                    // matches, a count rather than an index.
                    return _cyvovelTableElementWrapper.LiveElement.FindElements(_tableData.LastRowXpath).Count();
                }

                // With neither an index attribute nor LastRowXpath, every element matched by
                // "//tr" is counted.
                return _cyvovelTableElementWrapper.LiveElement.FindElements("//tr").Count();
            }

            // Scrolling toward the top is tracked by the first row instead of the last.
            if (isScrollToUp)
            {
                return GetIndexFirstTr();
            }

            ITableElementHandle? lastTr = _cyvovelTableElementWrapper.LiveElement.FindElements(_tableData.LastRowXpath).LastOrDefault();
            return GetTrIndex(lastTr,indexInRowValue);
        }

        /// <summary>
        /// Returns the first rendered row's index: 0 when no index attribute is configured, -2 when
        /// the attribute exists but no first row is found. FindCellInTable and the scroll-to-start
        /// helper rely on these two values.
        /// </summary>
        private int GetIndexFirstTr()
        {
            string? indexInRowValue = _tableData.AttrIndexInRow ?? _tableData.AttrRealIndexInRow ?? _ruleObject?.TableData?.AttrRealIndexInRow;
            if (indexInRowValue == null)
            {
                return 0;
            }

            // "last()" becomes "1" to address the first row, so "//tr[last()]" turns into
            // "//tr[1]".
            ITableElementHandle? firstTr = _cyvovelTableElementWrapper.LiveElement.FindElements(_tableData.LastRowXpath?.Replace("last()", "1")).FirstOrDefault();

            if (firstTr != null && indexInRowValue != null)
            {
                return GetTrIndex(firstTr,indexInRowValue);
            }

            return -2;
        }

        private int GetTrIndex(ITableElementHandle tr, string? attrIndexInRow = null)
        {
            if (tr != null)
            {
                attrIndexInRow = attrIndexInRow ?? _tableData.AttrIndexInRow;
                // A missing attribute parses as -1, and a non-numeric value makes int.Parse throw.
                var index = int.Parse(tr.GetAttribute(attrIndexInRow) ?? "-1");
                // Example: an attribute of "2" gives 1 when indexes count the header row.
                if (_tableData.ShouldHeaderStartIndex)
                {
                    return index - 1;
                }
                return index;
            }

            return -1;
        }

        /// <summary>
        /// Callers check ElementInsideCellXpath for null before calling, since Contains needs a
        /// non-null string.
        /// </summary>
        private string? GetElementInsideCellXpath()
        {
            string result = _tableData.ElementInsideCellXpath;

            // If the xpath contains { characters, do replacements
            if (_tableData.ElementInsideCellXpath.Contains("{"))
            {
                foreach (PlayableScriptVariable variable in Instruction.Variables)
                {
                    // Each "{Name}" placeholder gets the variable's value with runs of whitespace
                    // collapsed. Example: ".//span[text()='{fieldName}']" with fieldName "Net
                    // Total" becomes ".//span[text()='Net Total']".
                    result = result.Replace("{" + variable.Name + "}", Regex.Replace(variable.Value, @"\s+", " "));
                }
            }

            return result;
        }

        private async Task ScrollIntoElementAsync(ITableElementHandle element, CancellationToken token)
        {
            // The element id chooses between a plain mouse scroll and the scripted scroll below.
            var id = element.GetAttribute("id");

            // If there is no id, just use a mouse scroll
            if (string.IsNullOrEmpty(id))
            {
                try
                {
                    // Without an id, a mouse scroll and a 100 ms wait are all that happen when the
                    // scroll succeeds.
                    Engine.ScrollByMouse(element);
                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(100, token);
                    return;
                }
                catch (Exception)
                {
                    // If the mouse scroll fails, the element is forced to display as a table row
                    // and scrolled into view by script. Execution then continues into the id-based
                    // script with an empty id.
                    Engine.ExecuteJS("arguments[0].style.display = 'table-row';", element);
                    Engine.ExecuteJS("arguments[0].scrollIntoView(true);", element);
                }
            }

            // Otherwise we run some JS to ensure smooth scrolling.
            // This resolves a problem where the element is scrolled to, and but there are black shadow areas
            // all over the screen. With smooth scrolling, these appear properly.
            var idLiteral = System.Text.Json.JsonSerializer.Serialize(id ?? string.Empty);
            // JSON serialization turns the id into a quoted, escaped script string literal, so
            // quotes in it cannot break the script. The script scrolls only when the element is
            // not fully inside the viewport or its bounding box is all zeros.
            var js = $@"
                var el = document.getElementById({idLiteral});
                if (el) {{
                    var rect = el.getBoundingClientRect();
                    var inView = (
                        rect.top >= 0 &&
                        rect.left >= 0 &&
                        rect.bottom <= (window.innerHeight || document.documentElement.clientHeight) &&
                        rect.right <= (window.innerWidth || document.documentElement.clientWidth)
                    );
                    if (!inView || (rect.top == 0 && rect.left == 0 && rect.bottom == 0 && rect.right == 0)) {{
                        el.style.display = 'table-row';
                        el.scrollIntoView({{ behavior: 'smooth', block: 'center' }});
                    }}
                }}
            ";

            // The script runs with no arguments; it looks the element up by id itself.
            Engine.ExecuteJS(js);
        }

        /// <summary>
        /// Detects row grouping mode: parent rows wrap their child cells.
        /// Activated by RowGroupingAttribute on CountRowsData field.
        /// </summary>
        private static bool IsRowGroupingMode(TableData td)
        {
            // Both fields must be non-empty; a null settings object gives false.
            return !string.IsNullOrEmpty(td?.RowGroupingAttribute)
                && !string.IsNullOrEmpty(td?.CellsByGroupingXpath);
        }

        /// <summary>
        /// Might be Extended columns are not part of the TR tag.They are resized TH tag but with TR parent
        /// </summary>
        /// <param name="trParent"></param>
        /// <param name="cells"></param>
        private void AddExtensionColumns(ICyvovelTableElement trParent, List<ICyvovelTableElement> cells)
        {
            // Every exception is swallowed, so a row whose extension cannot be resolved keeps its
            // original cells.
            try
            {
                string targetGroupId;
                ICyvovelTableElement TrExtension = null;
                List<ICyvovelTableElement> extendedCells = new List<ICyvovelTableElement>();
                // Captures the attribute name in front of the {id} placeholder. Example:
                // ".//tr[@data-key='{id}']" gives "data-key".
                var extensionMatch = Regex.Match(_tableData.RowExtensionXpath, @"@([^/ ]*)='{id}'");
                // Check that RowExtensionXpath contains the expected {id} pattern
                // This prevents crashes from JavaScript rules that don't use the standard extension pattern
                if (trParent != null && extensionMatch.Success)
                {
                    // For Left Tree
                    if (!string.IsNullOrEmpty(_tableData.ParentTableXpath))
                    {
                        // For a parent-table layout, the parent table's id has its "left" side
                        // swapped for "none" or back. Example: "grid-left-3" becomes
                        // "grid-none-3", and {targetId} receives that value.
                        targetGroupId = trParent?.FindElement(_tableData.ParentTableXpath)?.Id ?? "";
                        // Swapping in this direction points at the other half of a split table.
                        string extendedTargetGroupId = targetGroupId.Contains("left") ? targetGroupId.Replace("left", "none") : targetGroupId.Replace("none", "left");
                        string groupId = trParent?.GetAttribute(extensionMatch.Groups[1].Value, "") ?? "";
                        TrExtension = _cyvovelTableElementWrapper.Element.FindElement(_tableData.RowExtensionXpath.Replace("{targetId}", extendedTargetGroupId).Replace("{id}", groupId));
                        extendedCells = TrExtension?.FindElements(_tableData.GetCellsInARow) ?? new List<ICyvovelTableElement>();
                    }
                    else //For right tree
                    {
                        // The row's own value of the captured attribute fills {id}.
                        string groupId = trParent.GetAttribute(extensionMatch.Groups[1].Value, "");
                        if (groupId != "")
                        {
                            // When that value exists, the attribute name in the XPath is replaced
                            // by "id", so the extension row is matched by its id.
                            TrExtension = _cyvovelTableElementWrapper.Element.FindElement(_tableData.RowExtensionXpath.Replace(extensionMatch.Groups[1].Value, "id").Replace("{id}", groupId ?? ""));
                        }
                        else
                        {
                            // Otherwise the row's Id is used, or the attribute value again when
                            // the Id is empty.
                            groupId = !string.IsNullOrEmpty(trParent.Id) ? trParent.Id : trParent.GetAttribute(extensionMatch.Groups[1].Value, "");
                            if(groupId != null)
                            {
                                TrExtension = _cyvovelTableElementWrapper.Element.FindElement(_tableData.RowExtensionXpath.Replace("{id}",groupId ?? ""));
                            }
                        }
                    }
                    if (TrExtension != null)
                    {
                        extendedCells = TrExtension.FindElements(_tableData.GetCellsInARow);
                        if (extendedCells.Any())
                        {
                            // Extension cells go after the row's cells when the row comes earlier
                            // in the source, and before them otherwise, which keeps the columns in
                            // page order.
                            if (trParent.LinePosition < TrExtension.LinePosition)
                            {
                                cells.AddRange(extendedCells);
                            }
                            else
                            {
                                cells.InsertRange(0, extendedCells);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The result is a snapshot of the element's outerHTML and does not follow later changes in
        /// the page.
        /// </summary>
        HtmlNode ParseElementToHtmlNode(ITableElementHandle element)
        {
            // A null outerHTML parses as an empty document.
            string html = element.GetAttribute("outerHTML") ?? string.Empty;
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            return doc.DocumentNode;
        }

        /// <summary>
        /// Removes hidden nodes from the cells and takes their Text under the condition what
        /// is written in the TableData/Block string property.
        /// </summary>
        /// <param name="cells">Cells that WebTable contains </param>
        /// <returns>List of CellData</returns>
        private List<CellData> GetTextCells(List<ICyvovelTableElement> cells, bool useJavascriptForTextExtraction)
        {

            // Builds one CellData per cell, in order, with the text or input value and the
            // detected component type.
            List<CellData> rowData = new List<CellData>();
            foreach (var cell in cells)
            {
                try
                {
                    List<string> executeConditions = null;
                    // Under the fallback for the one rule id, the _tableData conditions are used.
                    if (_ruleId == "9f8c47e7-9b23-4674-b45b-899c2f765690"
                        && _useTableDataForRemoveHiddenChildren
                        && _tableData.RemoveHiddenChildren)
                    {
                        executeConditions = _tableData.GetRemoveHiddenChildrenConditions();
                    }
                    else if (_tableData.RemoveHiddenChildren &&
                             !string.IsNullOrEmpty(Instruction.scriptBuilderVersion) &&
                             CustomVersionComparer.Compare(Instruction.scriptBuilderVersion, "25.6.104") ==
                             VersionComparisonResult.Less ||
                             CustomVersionComparer.Compare(Instruction.scriptBuilderVersion, "25.6.104") ==
                             VersionComparisonResult.Equal)
                    {
                        // Older script builds, per the version test above, also use the _tableData
                        // conditions.
                        executeConditions = _tableData.GetRemoveHiddenChildrenConditions();
                    }

                    if (executeConditions != null)
                    {
                        cell.RemoveHiddenChildren(executeConditions);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, LogCyvovelContext.EmptyContext, "failed to remove hidden children");
                }


                //Try to get value of hidden child node
                string value;
                // The script-based text reader replaces every fallback below, including
                // inner-element and title lookups.
                if (useJavascriptForTextExtraction)
                {
                    value = cell.GetTextUsingJavascript();
                }
                else
                {
                    // InnerText comes first. The first configured inner XPath that finds an
                    // element overrides it with that element's trimmed text.
                    value = cell.InnerText;
                    foreach (string xpath in _tableData.TakeCellTextFromInnerElement ?? new List<string>())
                    {
                        if (cell.FindElement(xpath) != null)
                        {
                            value = cell.FindElement(xpath)?.InnerText.Replace("&nbsp;", "").Trim();
                            break;
                        }
                    }
                    // Text that is exactly the literal "&nbsp;" counts as empty.
                    if (value == "&nbsp;")
                    {
                        value = "";
                    }
                    //AUT sends css hidden text in text, it that's the case and it lacks data let's try the HTML element
                    if (string.IsNullOrEmpty(value))
                    {
                        // When the first reading is empty, the same steps are repeated on the
                        // cell's HTML form.
                        value = cell.AsHTMLElement().InnerText;
                        foreach (string xpath in _tableData.TakeCellTextFromInnerElement ?? new List<string>())
                        {
                            if (cell.AsHTMLElement().FindElement(xpath) != null)
                            {
                                value = cell.AsHTMLElement().FindElement(xpath)?.InnerText.Replace("&nbsp;", "").Trim();
                                break;
                            }
                        }
                        if (value == "&nbsp;")
                        {
                            value = "";
                        }
                    }

                    // A title attribute is the last source of text, tried on the cell and then on
                    // its HTML form.
                    if (string.IsNullOrEmpty(value) && _tableData.titleAsTextXpath != null)
                    {
                        value = cell.FindElement(_tableData.titleAsTextXpath)?.GetAttribute("title", "");

                        if (string.IsNullOrEmpty(value))
                        {
                            value = cell.AsHTMLElement().FindElement(_tableData.titleAsTextXpath)?.GetAttribute("title", "");
                        }
                    }
                }

                // Getting cell aschild nodes and trying to find different kind of input element in the cell
                CellComponentType cellComponentType = CellComponentType.unknown;
                string concatedValue = string.Empty;
                // With ConcatInputValueToText, the text is set aside so the input value can be
                // read into value, and both are joined further down.
                if (_tableData.ConcatInputValueToText && !String.IsNullOrEmpty(value))
                {
                    concatedValue = value;
                    value = string.Empty;
                }
                try
                {
                    ICyvovelTableElement? selectedCell = null;
                    // ComponentTypeXpath takes precedence over SelectedCellXPath for locating the
                    // cell's input element.
                    if (!string.IsNullOrEmpty(_tableData.ComponentTypeXpath))
                    {
                        selectedCell = cell.FindElement(_tableData.ComponentTypeXpath);
                    }
                    else if (!string.IsNullOrEmpty(_tableData.SelectedCellXPath))
                    {
                        selectedCell = cell.FindElement(_tableData.SelectedCellXPath);
                    }

                    bool autHasCombobox = false;
                    if (selectedCell == null)
                    {
                        //When ComponentTypeXpath wasn't helpful, AUTHasCombobox looks for a combobox
                        if (_tableData.AUTHasCombobox)
                        {
                            // A combobox match is remembered, so its inner text is read later
                            // instead of a value attribute.
                            selectedCell = cell.FindElement(".//div[@role='combobox']");
                            if (selectedCell != null)
                            {
                                autHasCombobox = true;
                            }
                        }
                        // The inner-text XPath is used only when the cell has no text input. A
                        // match also replaces the value with that element's text.
                        if (selectedCell == null && cell.FindElement(".//input[@type='text']") == null && !string.IsNullOrEmpty(_tableData.TextFromInnerElementInCell))
                        {
                            selectedCell = cell.FindElement(_tableData.TextFromInnerElementInCell);
                            if (selectedCell != null)
                            {
                                value = selectedCell.InnerText;
                            }
                        }

                        if (selectedCell == null)
                        {
                            //Commonly, the case involves combo boxes and checkboxes, in which compoentent type should take the cell value, that it currently has
                            // For example: "false" for checkbox - in which text is irrelevant.
                            selectedCell = cell.FindElement(".//input[not(ancestor-or-self::*[contains(@style,'display:none')])]");

                           
                        }


                    }

                    // Enum.Parse throws when ComponentType is not an enum name. The empty catch
                    // below then leaves the type unknown and the value as already read.
                    CellComponentType componentType = (CellComponentType)Enum.Parse(typeof(CellComponentType), _tableData.ComponentType);
                    

                    if (selectedCell != null)
                    {
                        
                        // Under the attribute strategy, an empty text is replaced by the input's
                        // value attribute.
                        if (string.IsNullOrEmpty(value) && _tableData.FindInputStrategy == FindInputStrategy.ByAttribute)
                        {
                            value = selectedCell.GetAttribute("value", "");
                        }
                        //In syncfusion or SAP from recording it takes the label form the above cell which belonge to the same column
                        else if (_tableData.FindInputStrategy == FindInputStrategy.ByInnerText)
                        {
                            // Use cyvovel-input-val attribute when present on an input
                            bool hasAttribute = selectedCell.HasAttribute("cyvovel-input-val");
                            if (hasAttribute && selectedCell.GetTagName().ToLower() == "input")
                            {
                                string val = selectedCell.GetAttribute("cyvovel-input-val", "");
                                value = val;
                            }
                            else if (autHasCombobox)
                            {
                                value = selectedCell.InnerText;
                            }
                            else
                            {
                                //For some tables, the value exists in a value attribute of a child
                                value = selectedCell.GetAttribute("value", "");
                            }
                        }

                        string type = selectedCell.GetAttribute("type", "");
                        string comparisonValue = "CheckBox";
                        // A checkbox input with no text yields "true" or "false" and the checkGrid
                        // type. The type test ignores case.
                        if (string.IsNullOrEmpty(value) && type.ToLower() == comparisonValue.ToLower())
                        {
                            // Only a checked attribute whose value equals "checked", ignoring
                            // case, gives "true".
                            value = selectedCell.GetAttribute("checked", "false").ToString().ToLower() == "checked" ? "true" : "false";
                            cellComponentType = CellComponentType.checkGrid;
                        }
                        else
                        {
                            cellComponentType = componentType;
                        }
                    }


                }
                catch
                {
                }

                // Example: input value "5" and text "Qty" give "5 Qty"; with no input value the
                // result is just "Qty".
                if (_tableData.ConcatInputValueToText)
                {
                    value = (value + " " + concatedValue).Trim();
                }

                // Apply regex to extract only matching values if specified (for rules like 9ddd0528)
                if (!string.IsNullOrEmpty(_tableData.RegexMatchingValuesReplacement))
                {
                    // Runs after every other step, so it also applies to joined and checkbox
                    // values.
                    value = ApplyRegexMatchingValuesReplacement(value ?? string.Empty, _tableData.RegexMatchingValuesReplacement);
                }

                // Create new instance of class CellData with the found(or not) TypeOfCell and set up the value of the cell
                CellData cellData = new CellData { Value = value ?? "", ComponentType = cellComponentType };
                rowData.Add(cellData);
            }

            return rowData;
        }

        /// <summary>
        /// Applies regex pattern to extract only matching values from cell text.
        /// Used for rules like 9ddd0528 to extract only dollar amounts like ($45.00).
        /// </summary>
        /// <param name="cellText">Original cell text</param>
        /// <param name="regexPattern">Regex pattern to match</param>
        /// <returns>Extracted matching values or original text if no match</returns>
        private string ApplyRegexMatchingValuesReplacement(string cellText, string regexPattern)
        {
            // Empty text or an empty pattern is returned unchanged.
            if (string.IsNullOrEmpty(regexPattern) || string.IsNullOrEmpty(cellText))
            {
                return cellText;
            }

            try
            {
                // Matching ignores case and only the first match is used.
                var match = Regex.Match(cellText, regexPattern, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // The first capture group wins when the pattern has one. Example: pattern
                    // "(\d+)\s*pcs" on "Total 12 pcs" gives "12".
                    var extractedValue = match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                    
                    
                    return extractedValue;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, LogCyvovelContext.EmptyContext, $"Failed to apply RegexMatchingValuesReplacement: {regexPattern}");
            }

            // No match, or an invalid pattern after logging, returns the original text.
            return cellText;
        }

        private async Task ScrollToStartOfTableAsync(int tableHeight, string tableId, CancellationToken ct = default)
        {
            logger.Info(LogCyvovelContext.EmptyContext, "===start scroll to begin of table");

            // Scrolls up one table height per attempt until the first row's index is 1 or less.
            // That also holds for 0, which GetIndexFirstTr returns without an index attribute, and
            // for -2, when no first row is found.
            bool isInStartOfTable = false;
            int attem = 0;
            // The limit comes only from the rule's RetryScrollBeginOfTable. With no rule object,
            // the lifted comparison with null is false and no scrolling happens.
            while (!isInStartOfTable && attem < _ruleObject?.TableData.RetryScrollBeginOfTable)
            {
                try
                {
                    // A negative height scrolls toward the top.
                    Engine.ScrollByMouse(_cyvovelTableElementWrapper.LiveElement, -tableHeight, 0);
                    if (attem == 0)
                    {
                        // The first attempt always checks position, and so does every attempt that
                        // is a multiple of CheckDataFrequencyOnScrolling, attempt 0 included.
                        isInStartOfTable = GetIndexFirstTr() <= 1;
                    }

                    // A frequency of 0 divides by zero; the error is not a stale-element one, so
                    // it leaves this method.
                    if (attem % _tableData.CheckDataFrequencyOnScrolling == 0)
                    {
                        isInStartOfTable = GetIndexFirstTr() <= 1;

                        if (!isInStartOfTable)
                        {
                            await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(50, ct);
                        }
                    }

                    ++attem;
                }
                catch (TableElementStaleException)
                {
                    ++attem;
                    logger.Info(LogCyvovelContext.EmptyContext, "=== attem: {0}", attem);
                    // A stale table is replaced by the element with the same id and re-parsed. The
                    // position is checked again right away, and the attempt still counts.
                    var freshTables = Engine.FindElementsById(tableId);
                    if (freshTables.Any())
                    {
                        _cyvovelTableElementWrapper.LiveElement = freshTables.First();
                        _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
                        isInStartOfTable = GetIndexFirstTr() <= 1;
                        continue;
                    }

                    // When no element has that id, scrolling stops; the snapshot is re-parsed
                    // after the loop in any case.
                    break;
                }
            }

            logger.Info(LogCyvovelContext.EmptyContext, "===end scroll to begin of table");

            //After scrolling to the table beginning, reload new HTML with the new rows data
            _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
        }

        /// <summary>
        /// Jumps to the top with a Home key press on the scrollbar element. Returns false when no
        /// scrollbar XPath is given or any step fails, so callers can fall back to stepwise
        /// scrolling.
        /// </summary>
        private bool ScrollToStartOfTableInstantly(ITableElementHandle table, string scrollbarXpath)
        {
            if (scrollbarXpath == null)
            {
                return false;
            }

            try
            {
                // The scrollbar is found relative to the given table element.
                var scrollbar = table.FindElement(scrollbarXpath);
                scrollbar.PressKey("Home");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the recorded column mode has no per-row index attribute (no AttrIndexInRow / AttrRealIndexInRow on
        /// tableData and no AttrRealIndexInRow in the resolved rule). In that mode we cannot rely on row indices to detect
        /// whether the view has already been scrolled back to the top.
        /// </summary>
        private bool HasNoRowIndexAttribute()
        {
            // Checks the same three attributes GetIndexFirstTr and GetIndexLastTr fall back
            // through, so when this is true GetIndexFirstTr returns 0.
            return _tableData.AttrIndexInRow == null
                   && _tableData.AttrRealIndexInRow == null
                   && _ruleObject?.TableData?.AttrRealIndexInRow == null;
        }

        /// <summary>
        /// Returns a cheap signature of the first visible data row (id attribute, falling back to text), or null
        /// when the row cannot be resolved (e.g. no rows rendered, header-only, or XPath mismatch).
        /// Used to detect scroll completion on tables that have no row-index attribute.
        /// </summary>
        private string GetFirstRowSignature()
        {
            // LastRowXpath takes precedence; "last()" in it is replaced by "1" below to address
            // the first row.
            var xpath = _tableData.LastRowXpath ?? _tableData.PlayerRowXpath;
            if (string.IsNullOrEmpty(xpath))
            {
                return null;
            }

            // An XPath without "last()" is used as is, and its first match is taken.
            var firstTr = _cyvovelTableElementWrapper.LiveElement
                .FindElements(xpath.Replace("last()", "1"))
                .FirstOrDefault();
            if (firstTr == null)
            {
                return null;
            }

            var id = firstTr.GetAttribute("id");
            // The id is preferred; rows without an id are compared by their visible text.
            return string.IsNullOrEmpty(id) ? firstTr.Text : id;
        }

        /// <summary>
        /// Scroll to the beginning of a table that does not expose per-row indices. Detection is based on comparing
        /// the first data row's signature across scroll actions; if two consecutive scroll attempts return the same
        /// first row signature, the view is considered scrolled to the top.
        /// </summary>
        private async Task ScrollToStartOfTableWithoutRowIndexAsync(int tableHeight, string tableId, CancellationToken ct = default)
        {
            logger.Info(LogCyvovelContext.EmptyContext, "=== start scroll to begin of table (no row-index attribute)");

            // Try an instant jump to the start of the table first.
            ScrollToStartOfTableInstantly(_cyvovelTableElementWrapper.LiveElement, _tableData.ScrollbarXpath);

            // The rule's retry count wins when the rule has table data; otherwise _tableData's is
            // used.
            var maxAttempts = _ruleObject?.TableData?.RetryScrollBeginOfTable ?? _tableData.RetryScrollBeginOfTable;
            // Waits at least 100 ms after each scroll, more if WaitTimeAfterScrolling is longer.
            var waitMs = Math.Max(_tableData.WaitTimeAfterScrolling, 100);

            // Taken after the instant jump, so a successful jump is seen as stable within two
            // scrolls.
            string previousFirstRowSignature = GetFirstRowSignature();
            int stableCount = 0;
            int attem = 0;

            // Needs two unchanged signatures in a row. Example: starting from A, the first scroll
            // still shows A (1) and the second still shows A (2), so the loop stops after two
            // scrolls.
            while (attem < maxAttempts && stableCount < 2)
            {
                try
                {
                    // Single scroll each loop, aggressive enough to cover one viewport and reach the top.
                    Engine.ScrollByMouse(_cyvovelTableElementWrapper.LiveElement, -tableHeight, 0);
                    await Cyvovel.Infra.Utils.Task.TaskUtils.WaitAndThrowIfCancelledAsync(waitMs, ct);

                    var currentFirstRowSignature = GetFirstRowSignature();
                    // A null signature never counts as stable and replaces the stored one, so
                    // stability has to start over.
                    if (currentFirstRowSignature != null && currentFirstRowSignature == previousFirstRowSignature)
                    {
                        stableCount++;
                    }
                    else
                    {
                        stableCount = 0;
                        previousFirstRowSignature = currentFirstRowSignature;
                    }

                    attem++;
                }
                catch (TableElementStaleException)
                {
                    attem++;
                    var freshTables = Engine.FindElementsById(tableId);
                    if (freshTables.Any())
                    {
                        _cyvovelTableElementWrapper.LiveElement = freshTables.First();
                        _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            logger.Info(LogCyvovelContext.EmptyContext, "=== end scroll to begin of table (no row-index attribute), attempts: {0}", attem);

            _cyvovelTableElementWrapper.HTMLElement = ParseElementToHtmlNode(_cyvovelTableElementWrapper.LiveElement);
        }
        /// <summary>
        /// Gets the index of the cell that should be played in the current row
        /// </summary>
        /// <param name="playCell"></param>
        /// <param name="playbackCellData"></param>
        /// <param name="headers"></param>
        /// <param name="selectedColumnIndex"></param>
        /// <param name="addOneToIndexCell">the first td is a check box which recorded as a box but counted as 2 row</param>
        /// <returns></returns>
        private int GetPlaybackIndex(CellData playCell, List<CellData> playbackCellData, List<string> headers, int? selectedColumnIndex, bool addOneToIndexCell = false)
        {
            // Header-less checkbox or button cells are located by component type rather than by
            // header.
            CellComponentType[] typesOfCells = { CellComponentType.checkGrid, CellComponentType.button };
            int indexCell = -1;
            // The first page cell whose component type equals the played cell's type.
            CellData withSameHearderCellData = playbackCellData.FirstOrDefault(x => x.ComponentType == playCell.ComponentType);
            //for NetSuite tables
            if (string.IsNullOrEmpty(playCell.Header) && typesOfCells.Contains(playCell.ComponentType) && withSameHearderCellData != null)
            {
                // For a played cell with no header and a checkbox or button type, the first page
                // cell of that type gives the index.
                indexCell = playbackCellData.IndexOf(withSameHearderCellData);
            }

            // For a played cell with no header and IsPlaySelectedCell set, the first page cell
            // whose normalized text equals the played cell's is returned directly, without the +1
            // adjustment below.
            if (string.IsNullOrEmpty(playCell.Header) && _tableData.IsPlaySelectedCell)
            {
                string cleanPlayCellText = RemoveNotAllowedSubstrings(playCell.Value);
                CellData withSameTextCellData = playbackCellData.FirstOrDefault(x => RemoveNotAllowedSubstrings(x.Value) == cleanPlayCellText);
                if (withSameTextCellData != null)
                {
                    return indexCell = playbackCellData.IndexOf(withSameTextCellData);
                }
            }
            //For some reason a header was a null and exception was thrown, it cause the playCell.Header shouldn't be null
            indexCell = indexCell != -1 ? indexCell : headers.IndexOf(playCell.Header ?? "");

            // Adds one when the first cell was removed from the text list, so the index points
            // back into the full cell list.
            if (addOneToIndexCell)
            {
                return indexCell + 1;
            }
            else if (indexCell == -1 && selectedColumnIndex != null)
            {
                // The rule's SelectedColumnIndex is used only when no index was found and no +1
                // adjustment applies.
                return selectedColumnIndex.Value;
            }

            return indexCell;
        }

        /// <summary>
        /// Remove all spaces characters from the text
        /// </summary>
        /// <param name="text">the text from where sub string should be removed</param>
        private string RemoveNotAllowedSubstrings(string text)
        {
            // Removes whitespace, &nbsp;, the ₪ sign, character code 8207 and the "–EmptyValue"
            // marker before comparing. Null text throws.
            return Regex.Replace(text, @"\s+", "").Replace("&nbsp;", "").Replace("₪","").Replace(((char)8207).ToString() , "").Replace("\r\n", "").Replace("–EmptyValue","");
        }

        /// <summary>
        /// Returns whether the cell element is enabled
        /// </summary>
        /// <param name="findRowStrategy">current find row strategy</param>
        /// <param name="isCellEnabled">is current cell enabled</param>
        /// <returns></returns>
        private bool IsCellEnabled(FindRowStrategy findRowStrategy, bool isCellEnabled)
        {
            // Only ByMatchingValues drops disabled cells; every other strategy keeps all recorded
            // cells.
            if (findRowStrategy != FindRowStrategy.ByMatchingValues)
            {
                return true;
            }

            return isCellEnabled;
        }
        #endregion
    }
}
