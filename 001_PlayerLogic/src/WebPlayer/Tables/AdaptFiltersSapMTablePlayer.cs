/*
 * Locates, in one rendered table, the cells that belong to a recorded row. A row XPath template is
 * filled with one recorded value to fetch candidate cells. Those cells are grouped into rows and
 * compared with the enabled recorded cells by header, and the cell under the target header is
 * kept. When no candidates are found, the table is scrolled and its rows recounted until the count
 * stops changing. After a pass with candidates it scrolls again, for at most three such passes.
 * Results are keyed by 1-based row number, so rows seen again after scrolling are added only once.
 */
using TelraVan.Extensions;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.Utils.Task;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.Tables
{
    public class AdaptFiltersSapMTablePlayer : TablePlayer
    {
        /// <summary>
        /// Captured from instruction.TableData in the constructor and used for the header XPath,
        /// while the row XPaths are read through instruction.TableData.
        /// </summary>
        private TableData tableData;
        private ITableEngine engine { get; set; }
        private PlayableScriptWebInstruction instruction { get; set; }
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public AdaptFiltersSapMTablePlayer(ITableEngine engine, PlayableScriptWebInstruction instruction)
        {
            this.engine = engine;
            this.instruction = instruction;
            tableData = instruction.TableData;
        }

        /// <summary>
        /// Find a cell in the table
        /// </summary>
        public override async Task<(List<ITableElementHandle> tableElements, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatchInfo, bool isInaccuratePlayback, bool isActionKey)> FindCellInTable(List<ITableElementHandle> tableElements, CancellationToken token)
        {
            // When set, the first matching cell is returned at once with both flags true, instead
            // of collecting every match.
            bool isStopWhenFound = instruction.TableData.ShouldReturnFirstRow;
            var recordRowData = instruction.TableRowData.Where(r => r.IsEnabled).ToList();
            // The target cell is the first enabled Link cell, falling back to the first enabled
            // cell of any type.
            var recordedCell = recordRowData.FirstOrDefault(r => r.ComponentType == CellComponentType.Link);
            if (recordedCell == null)
            {
                recordedCell = recordRowData.FirstOrDefault();
            }
            // The search key is the first enabled non-link cell that has a header, and its value
            // is substituted into the row XPath below.
            var selectedValue = recordRowData.FirstOrDefault(r => !string.IsNullOrEmpty(r.Header) && r.ComponentType != CellComponentType.Link);
            // Exactly one table handle is required, and so are enabled cells, a target and a
            // search key; otherwise an empty list and false flags are returned.
            if (recordRowData == null || recordRowData.Count == 0 || (tableElements?.Count != 1 || recordedCell == null || selectedValue == null))
            {
                return (new List<ITableElementHandle>(), null, false, false);
            }
            ITableElementHandle table = tableElements.First();
            var headers = GetPlayerHeaders(table);
            Dictionary<int, ITableElementHandle> matchingCells = new Dictionary<int, ITableElementHandle>();
            int tableRowCount = GetTableRowCount(table);
            // Only passes that found candidate rows use up a retry, so scrolls that load new rows
            // without a hit keep the loop going.
            int retries = 3;

            while (retries > 0)
            {
                // The value is quoted as an XPath literal and replaces the {selectedValue}
                // placeholder, so the query returns cells of rows holding that value.
                string selectedValueEscaped = EscapeXPathText(selectedValue.Value);
                var row = table.FindElements(instruction.TableData.PlayerRowXpath.Replace("{selectedValue}", selectedValueEscaped)).ToList();
                if (row.Count == 0)
                {
                    await Scroll(table, token);
                    var newRowCount = GetTableRowCount(table);
                    // An unchanged count after scrolling means no new rows appeared, so the search
                    // ends: 10 rows before and 10 after stops the loop, while 10 then 20 searches
                    // again.
                    if (newRowCount == tableRowCount)
                    {
                        break;
                    }
                    else
                    {
                        tableRowCount = newRowCount;
                        continue;
                    }
                }
                else
                {
                    // The flat cell list is divided by Split using the header count, and each
                    // group is handled as one row, so cell positions line up with header
                    // positions.
                    var rowsCells = row.Split(headers.Count);
                    foreach (var currentRowCells in rowsCells)
                    {
                        var currentRow = GetTextCells(currentRowCells.ToList());
                        if (AreRowsMatching(headers, currentRow, recordRowData))
                        {
                            // A null target header is looked up as an empty string, and the row is
                            // skipped when that header is not among the table headers.
                            var headerIndex = headers.IndexOf(recordedCell.Header ?? "");
                            if (headerIndex < 0)
                            {
                                continue;
                            }
                            var cell = currentRowCells.ToList()[headerIndex];
                            var rowIndex = GetRowIndex(cell);
                            if (cell != null)
                            {
                                if (isStopWhenFound)
                                {
                                    return (new List<ITableElementHandle>() { cell }, null, true, true);
                                }
                                // Rows that reappear after a scroll have the same row number and
                                // are kept only once.
                                if (!matchingCells.ContainsKey(rowIndex))
                                {
                                    matchingCells.Add(rowIndex, cell);
                                }
                            }
                        }
                    }
                    // After a pass with candidates, scroll further to reach rows not yet found and
                    // spend one retry.
                    await Scroll(table, token);
                    tableRowCount = GetTableRowCount(table);
                    retries--;
                }
            }

            return (matchingCells.Values.ToList(), null, false, false);
        }

        /// <summary>
        /// Builds an XPath string literal. Text with single quotes becomes a concat call, so a'b
        /// gives concat('a', "'", 'b'). Other text is just wrapped in single quotes, and null text
        /// throws inside the try and comes back as ''.
        /// </summary>
        public string EscapeXPathText(string text)
        {
            try
            {
                if (text.Contains("'"))
                {
                    var parts = text.Split('\'').Select((part) => "'" + part + "'").ToList();
                    return "concat(" + string.Join(", \"'\", ", parts) + ")";
                }
                return "'" + text + "'";
            }
            catch (Exception)
            {
                return "'" + text + "'";
            }

        }
        /// <summary>
        /// Returns one plus the number of tr siblings before the cell's ancestor row, so a cell in
        /// the first row gives 1; this number is the deduplication key.
        /// </summary>
        private int GetRowIndex(ITableElementHandle cell)
        {
            return cell.FindElements("./ancestor::tr/preceding-sibling::tr").Count() + 1;
        }

        /// <summary>
        /// Scrolls by the value from GetTableHeight, then waits through TaskUtils with 100 and the
        /// token, so cancellation surfaces here as an exception.
        /// </summary>
        private async Task Scroll(ITableElementHandle table, CancellationToken token)
        {
            engine.ScrollByMouse(table, GetTableHeight(table), 0);
            await TaskUtils.WaitAndThrowIfCancelledAsync(100, token);
        }
        private int GetTableRowCount(ITableElementHandle table)
        {
            return table.FindElements(instruction.TableData.TableRowXpath).Count();
        }
        /// <summary>
        /// Header texts have CRLF removed and are trimmed, and null text counts as empty; their
        /// positions are the column indexes used for the cell groups and the target cell.
        /// </summary>
        private List<string> GetPlayerHeaders(ITableElementHandle table)
        {
            var headers = table.FindElements(tableData.PlayerHeaderXpath);
            return headers.Select((h) => (h.GetDomProperty("innerText") ?? "").Replace("\r\n", "").Trim()).ToList();
        }

        /// <summary>
        /// Every header position must be matched by a recorded cell whose header equals it, or by
        /// any recorded cell when the header is empty; one miss rejects the row. Values match when,
        /// lowercased and trimmed, either contains the other: cell John Smith matches recorded
        /// john, and an empty recorded value matches any cell.
        /// </summary>
        private bool AreRowsMatching(List<string> headers, List<string> currentRow, List<CellData> recorderRow)
        {
            List<string> newCurrentRow = currentRow;
            List<string> newHeaders = headers;
            // When the row has exactly one cell more than the recorded data, the last cell and
            // header are left out; 3 cells against 2 recorded values compares only the first 2
            // positions.
            if (currentRow.Count == recorderRow.Count + 1) //fixing tables player of stop if found with 3 cells and recording only 2
            {
                newCurrentRow = currentRow.Take(currentRow.Count - 1).ToList();
                newHeaders = headers.Take(headers.Count - 1).ToList();
            }
            for (int i = 0; i < newHeaders.Count; i++)
            {
                bool isMatchingHeader = false;
                foreach (var recorderCell in recorderRow)
                {
                    if (recorderCell.Header == newHeaders[i] || string.IsNullOrEmpty(newHeaders[i]))
                    {
                        var currentRowValue = newCurrentRow[i].ToLower().Trim();
                        var recorderRowValue = recorderCell.Value.ToLower().Trim();
                        if (currentRowValue.Contains(recorderRowValue) || recorderRowValue.Contains(currentRowValue) //in case of check-box header is different than the cell value, or its just wrong header to compare
                        )
                        {
                            isMatchingHeader = true;
                            break;
                        }
                    }
                }
                if (isMatchingHeader == false) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Reads textContent for each cell. When it is empty, reads a nested input's value
        /// attribute, then that input's checked property lowercased. Lookup failures are swallowed,
        /// and a cell with no value gives an empty string, so there is one entry per cell, in
        /// order.
        /// </summary>
        private List<string> GetTextCells(List<ITableElementHandle> cells)
        {
            List<string> textFromCellList = new List<string>();
            string value;
            foreach (var cell in cells)
            {
                value = cell.GetDomProperty("textContent");
                if (string.IsNullOrEmpty(value))
                {
                    try
                    {
                        value = cell.FindElement(".//input").GetDomAttribute("value");
                        if (value == null)
                        {
                            value = cell.FindElement(".//input").GetDomProperty("checked")?.ToLowerInvariant();
                        }
                    }
                    catch { }
                }
                textFromCellList.Add(value ?? "");
            }
            return textFromCellList;
        }

        /// <summary>
        /// Returns scrollHeight parsed as an integer, or 200 when the property is absent.
        /// </summary>
        private int GetTableHeight(ITableElementHandle table)
        {
            var height = table.GetDomProperty("scrollHeight");
            if (height == null)
            {
                return 200;
            }
            return int.Parse(height);
        }
    }
}
