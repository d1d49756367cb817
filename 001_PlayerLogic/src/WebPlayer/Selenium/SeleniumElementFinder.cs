/*
 * Locates the web element that a recorded instruction acts on by trying the instruction's
 * selectors one at a time against the live page through a Selenium-backed integrator. Find first
 * runs per-instruction setup, which picks the matching rule, adjusts the instruction and runs
 * rule-driven page preparation. FindBySelectors then walks the selectors and hands each one to
 * FindByOneSelector, which queries by a Selenium locator, by a JavaScript expression or by
 * recorded coordinates. The raw matches are narrowed by text conditions, table-row logic and
 * readonly, location and display filters, with scroll attempts for a lone hidden match.
 * BuildLocatorRunResult turns what survives into a status plus one element or a list. The chosen
 * rule and the table column mismatches live in fields that later steps of the same run read, so
 * SetRules must be called before any find, and setup must come before the search.
 */
using NLog;
using OpenQA.Selenium;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using System.Text.RegularExpressions;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using PlayerLogic.WebPlayer.Selenium.Tables;
using System;
using System.Drawing;
using System.Text.Json;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.Selenium
{

    /// <summary>
    /// Keeps per-run state in fields: the current rule and the column mismatches. Two finds running
    /// at once on one instance would overwrite each other's rule and mismatch data.
    /// </summary>
    public class SeleniumElementFinder : IElementFinder
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const int ScrollToValueMaxScrolls = 8;
        private const int ScrollToValueScrollSleepMs = 1200;
        /// <summary>
        /// Rule map keyed by rule id and supplied through SetRules. Setup and the table fallbacks
        /// read it without a null check, so it has to be set before any find.
        /// </summary>
        private Dictionary<string, RuleObject> rules;
        /// <summary>
        /// Rule for the instruction being searched. It is chosen in MakeSetupBeforeFindingElements
        /// and left null when the instruction's rule id is not in the map. The pre-scroll, the
        /// filters and the table path all read it.
        /// </summary>
        private RuleObject? ruleObject = null;
        private bool skipValidateClass = false;
        /// <summary>
        /// Handed to every table finder created here. It stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private readonly IInstructionExecuteManager instructionExecuteManager;
        /// <summary>
        /// Column mismatches reported by the most recent table search, keyed by row and then by
        /// column. FindBySelectors clears it at its start and returns it with its result.
        /// </summary>
        private Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? mismatchColumnsInTable = null;
        /// <summary>
        /// Shared with every table finder this class creates. TryScrollAncestorContainer also uses
        /// it, null-safely, to report scroll progress.
        /// </summary>
        public WebEntityQueue<InstructionIndication> IndicationQueue { get; set; }
        /// <summary>
        /// Copied onto each table finder before it searches.
        /// </summary>
        public bool IsAiHealingAvailable { get; set; } = false;

        private int backwardsCompatibleTimeOut = 26;

        public SeleniumElementFinder(IInstructionExecuteManager inInstructionExecuteManager)
        {
            instructionExecuteManager = inInstructionExecuteManager;
        }

        /// <summary>
        /// Leaves the execute manager null, so table finders created by this instance receive null
        /// for it.
        /// </summary>
        public SeleniumElementFinder()
        {
            // Used for default cases
        }

        /// <summary>
        /// Replaces the whole map. The rule for an instruction is looked up again on every setup,
        /// so a new map takes effect on the next find.
        /// </summary>
        public void SetRules(Dictionary<string, RuleObject> rules)
        {
            this.rules = rules;
        }

        /// <summary>
        /// Returns a tuple in this order: the per-selector results, a flag derived from the
        /// statuses below, the timeout flag from the selector walk, and the mismatches gathered
        /// during the walk.
        /// </summary>
        public async Task<(LocatorsRunResult ElementFinderResult, bool IsFriendlyElement, bool IsBypassedElement, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatches)> Find(PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token, Guid? specificSelectorId, bool? onlyOneChance = false, bool? takeFirstInCaseOfMultipleResults=false)
        {
            // Setup is given CancellationToken.None, so the caller's token cannot cut rule
            // preparation short. The search below does use the caller's token.
            await MakeSetupBeforeFindingElements(instruction, webAutomationIntegrator, CancellationToken.None);

            var (newResult, isSeleniumTimeout, innerMismatchColumnInTable) = await FindBySelectors(instruction, webAutomationIntegrator, token, specificSelectorId, onlyOneChance, takeFirstInCaseOfMultipleResults);
            LocatorsRunResult result = newResult;
            bool seleniumTimeout = isSeleniumTimeout;
            
            bool foundBadLocationStatus = false;
            bool locatorIsValid = false;
            bool foundSeleniumTimeout = false;
            // The flag foundSeleniumTimeout is raised by a MultipleResults status, not by a
            // timeout. locatorIsValid is raised by any Found status.
            foreach (var status in result.LocatorRunStatuses.Values)
            {
                if (status == FindElementResultStatus.Found)
                    locatorIsValid = true;
                else if (status == FindElementResultStatus.MultipleResults)
                    foundSeleniumTimeout = true;
            }

            // Example: statuses {NotFound, MultipleResults} give true. Once any selector reaches
            // Found, for example {MultipleResults, Found}, the flag stays false.
            if (!locatorIsValid && foundSeleniumTimeout)
                foundBadLocationStatus = true;

            return (result, foundBadLocationStatus, seleniumTimeout, innerMismatchColumnInTable);
        }

        /// <summary>
        /// Delegates LOCATION selectors to a new CoordinateElementFinder and returns its result
        /// unchanged, adding only logging. The caller checks this result for Success, not Found.
        /// </summary>
        private LocatorRunResult FindByLocationSelector(WebSelector webSelector, PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token = default)
        {
            logger.Info(LogCyvovelContext.Player, "Using LOCATION selector with coordinate-based finding");
            var coordinateFinder = new CoordinateElementFinder(webAutomationIntegrator);
            var result = coordinateFinder.FindByLocationSelector(webSelector, instruction, token);

            // The coordinate finder reports a match as Success.
            if (result.Status == FindElementResultStatus.Success && result.SeleniumElement != null)
            {
                logger.Info(LogCyvovelContext.Player, "LOCATION selector found element successfully");
            }
            else
            {
                logger.Warn(LogCyvovelContext.Player, $"LOCATION selector did not find element: {result.CoordinateFinderErrorMessage}");
            }

            return result;
        }

        /// <summary>
        /// Searches with one given selector instead of the instruction's list. It first switches to
        /// the instruction's tab and waits for page readiness, then runs the same setup as Find
        /// using the caller's token. The skip set is new for this call, so partial-XPath misses
        /// from other searches are not reused. Multiple matches are never collapsed to the first
        /// one.
        /// </summary>
        public async Task<LocatorRunResult> FindByLocator(PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator, WebSelector webSelector, CancellationToken token)
        {
            await webAutomationIntegrator.SwitchToInstructionTab(instruction, instruction.IsOpenInNewTab, token);
            webAutomationIntegrator.WaitForPageToBeReady(instruction.ConfirmPageLoadByJs, instruction.TimeoutSeconds);
            await MakeSetupBeforeFindingElements(instruction, webAutomationIntegrator, token);

            var previousFullXPathCheckedPartially = new HashSet<string>();

            var result = await FindByOneSelector(instruction, webAutomationIntegrator, webSelector, token, previousFullXPathCheckedPartially, false);

            return result;

        }

        /// <summary>
        /// Looks up a raw XPath string without running setup, so any rule-dependent state is
        /// whatever the last setup left. The element count decides the status: none gives NotFound,
        /// one gives Found and more give MultipleResults.
        /// </summary>
        public async Task<LocatorRunResult> FindByLocator(IWebAutomationIntegrator webAutomationIntegrator, string locator, PlayableScriptWebInstruction instruction, CancellationToken token)
        {
            var webSelector = new XPathSelector(SelectorType.XPath);
            webSelector.AddXPath(locator);
            // GetFindBy rewrites text() comparisons in the XPath before it is queried.
            var findBy = GetFindBy(webSelector);
            var elements = webAutomationIntegrator.FindElements(findBy).ToList();
            logger.Debug(LogCyvovelContext.Player, "| Found " + elements.Count + " elements - find findBy: " + findBy.ToString());

            // Table narrowing runs only when the XPath matched something and the instruction
            // carries table data.
            if (elements.Any() && instruction.TableData != null)
            {
                // Each table finder receives the shared indication queue and the healing flag
                // before it searches.
                var tableFinder = SeleniumTablePlayerFactory.Create(instruction.TableData, webAutomationIntegrator, instructionExecuteManager, instruction, rules, instruction.RuleId);
                tableFinder.IndicationQueue = IndicationQueue;
                tableFinder.IsAiHealingAvailable = IsAiHealingAvailable;
                var (newElements, newMismatchColumnInTable, isRecordedRow, isInnerElementNotFound) = await tableFinder.FindCellInTable(elements, token);
                // Mismatches go to the field, not to the return value. A null result leaves any
                // earlier value in place.
                if (newMismatchColumnInTable != null)
                    mismatchColumnsInTable = newMismatchColumnInTable;
                logger.Info(LogCyvovelContext.Player, $"done find by one selector with {elements.Count} elements.");
                // When the instruction's own table data does not pin down exactly one cell, the
                // rule's table data is tried on the same raw matches. A null RuleId never equals a
                // dictionary key, so no fallback happens then.
                if (newElements.Count != 1 && rules.Any(x => (x.Key == instruction.RuleId)))
                {
                    logger.Info(LogCyvovelContext.Player, $"trying to find element by rule data from the local files.");
                    var rule = rules.First(x => (x.Key == instruction.RuleId)).Value;

                    tableFinder = SeleniumTablePlayerFactory.Create(rule.TableData, webAutomationIntegrator, instructionExecuteManager, instruction, rules, instruction.RuleId);
                    tableFinder.IndicationQueue = IndicationQueue;
                    tableFinder.IsAiHealingAvailable = IsAiHealingAvailable;
                    var (newElements2, newMismatchColumnInTable2, isRecordedRow2, isInnerElementNotFound2) = await tableFinder.FindCellInTable(elements, token);
                    if (newMismatchColumnInTable2 != null)
                        mismatchColumnsInTable = newMismatchColumnInTable2;
                    // The fallback result replaces the first one in every case. For example, zero
                    // cells from the fallback replace the two cells the first search found.
                    newElements = newElements2;
                }
                elements = newElements;
            }

            if (elements.Count == 0)
            {
                return new LocatorRunResult()
                {
                    Status = FindElementResultStatus.NotFound,
                };
            }
            else if (elements.Count == 1)
            {
                return new LocatorRunResult()
                {
                    SeleniumElement = new SeleniumElementWrapper(elements.First()),
                    Status = FindElementResultStatus.Found,
                };
            }
            else
            {
                var seleniumElements = elements.Select(x => (IElementWrapper)new SeleniumElementWrapper(x)).ToList();
                return new LocatorRunResult()
                {
                    SeleniumElements = seleniumElements,
                    Status = FindElementResultStatus.MultipleResults,
                };
            }
        }

        /// <summary>
        /// Builds a CSS attribute selector from the name and value and returns every match. Any
        /// exception during the search is logged and treated as no match. Even a single match comes
        /// back as MultipleResults in SeleniumElements, never as SeleniumElement, so callers must
        /// read the list.
        /// </summary>
        public LocatorRunResult FindByAttribute(IWebAutomationIntegrator webAutomationIntegrator, string attributeName, string attributeValue)
        {
            var elements = new List<IWebElement>();

            var webSelector = new CssSelector(SelectorType.Css);
            webSelector.AddAttribute(attributeName, attributeValue);

            try
            {
                var findBy = GetFindBy(webSelector);
                elements = webAutomationIntegrator.FindElements(findBy).ToList();
                // Lookups for the highlight marker attribute are kept out of the debug log.
                if (!webSelector.Value.Contains("[cyvovelAttribute='highlight']"))
                {
                    logger.Debug(LogCyvovelContext.Player, "| Found " + elements.Count + " elements - find findBy: " + findBy.ToString());
                }
            }
            catch (Exception)
            {
                logger.Error(LogCyvovelContext.Player, "selenium failure");
            }

            if (elements.Count == 0)
            {
                return new LocatorRunResult()
                {
                    Status = FindElementResultStatus.NotFound,
                };
            }
            else
            {
                var seleniumElements = elements.Select(x => (IElementWrapper)new SeleniumElementWrapper(x)).ToList();
                return new LocatorRunResult()
                {
                    SeleniumElements = seleniumElements,
                    Status = FindElementResultStatus.MultipleResults,
                };
            }
        }

        /// <summary>
        /// Tries to recover a full XPath that matched nothing by querying the successive shortened
        /// paths that XpathFirstTagRemover yields. It returns the first path that matches, together
        /// with its elements. It runs only when the instruction has a recorded DomElementXpath;
        /// otherwise, or when no shortened path matches, the result is an empty list and an empty
        /// string. The skip set is shared by all selectors of one search, so a base path proven
        /// absent is not queried again.
        /// </summary>
        public (List<IWebElement> Elements, string CheckedPartialXpath) FindByPartialXpath(string xpath, IWebAutomationIntegrator webAutomationIntegrator, bool printOnly, PlayableScriptWebInstruction instruction, HashSet<string> previousFullXPathCheckedPartially)
        {
            logger.Debug(LogCyvovelContext.Player, "---Try to find element by partial Xpath");

            if (!string.IsNullOrEmpty(instruction.DomElementXpath))
            {
                var xpathFirstTagRemover = new XpathFirstTagRemover(xpath);
                while (xpathFirstTagRemover.IsXpathFirstTagCanBeRemoved())
                {
                    var newXpath = xpathFirstTagRemover.GetXpathWithRemovedFirstTag();
                    // The base path is everything before the last '['. For example,
                    // //div[2]/span[3] has the base //div[2]/span, and a path with no '[' is its
                    // own base.
                    var lastIndex = newXpath.LastIndexOf('[');
                    string newXpathOnlyBasePath = lastIndex >= 0 ? newXpath.Substring(0, lastIndex) : newXpath;

                    if (!previousFullXPathCheckedPartially.Contains(newXpathOnlyBasePath))
                    {
                        // A path with no predicate to strip is queried once, and a miss adds it to
                        // the skip set.
                        if (newXpathOnlyBasePath == newXpath)
                        {
                            // With printOnly set, FindBy only logs the locator and returns null,
                            // so nothing is ever returned as found.
                            var resultsByPartialXpath = FindBy(By.XPath(newXpath), webAutomationIntegrator, printOnly);
                            if (resultsByPartialXpath != null && resultsByPartialXpath.Count > 0)
                                return (resultsByPartialXpath, newXpath);
                            previousFullXPathCheckedPartially.Add(newXpathOnlyBasePath);
                            logger.Info(LogCyvovelContext.Player, "| Path not found, added to skip list: " + newXpathOnlyBasePath);
                        }
                        else
                        {
                            // The base path without its final predicate is queried first, and the
                            // exact path is tried only if the base exists. A base that does not
                            // exist goes into the skip set. An existing base whose indexed form
                            // fails does not, so later selectors may query that base again.
                            var resultsByPartialXpathCheckFather = FindBy(By.XPath(newXpathOnlyBasePath), webAutomationIntegrator, printOnly);
                            if (resultsByPartialXpathCheckFather != null && resultsByPartialXpathCheckFather.Count > 0)
                            {
                                var resultsByPartialXpath = FindBy(By.XPath(newXpath), webAutomationIntegrator, printOnly);
                                if (resultsByPartialXpath != null && resultsByPartialXpath.Count > 0)
                                    return (resultsByPartialXpath, newXpath);
                            }
                            else
                            {
                                previousFullXPathCheckedPartially.Add(newXpathOnlyBasePath);
                                logger.Info(LogCyvovelContext.Player, "| Base path not found, added to skip list: " + newXpathOnlyBasePath);
                            }
                        }
                    }
                    else
                    {
                        logger.Info(LogCyvovelContext.Player, $"| Skipping FindByPartialXpath for already checked partial path: {newXpathOnlyBasePath}");
                    }
                }
            }
            return (new List<IWebElement>(), string.Empty);
        }

        /// <summary>
        /// Walks the instruction's selectors in order and stops at the first conclusive one,
        /// recording each tried selector's status and text-condition status under its id. A
        /// rule-driven pre-scroll may end the walk before any selector runs. The timeout flag is
        /// set when the token is cancelled before a selector runs, or when a selector reports
        /// TimeoutCancelled.
        /// </summary>
        private async Task<(LocatorsRunResult, bool seleniumTimeout,Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? mismatchColumnInTable)> FindBySelectors(PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator,
                                                                  CancellationToken token, Guid? specificSelectorId, bool? onlyOneChance = false, bool? takeFirstInCaseOfMultipleResults=false)
        {
            // Reset column mismatch data at the start of each find operation to prevent stale data
            mismatchColumnsInTable = null;

            bool seleniumTimeout = false;
            var result = new LocatorsRunResult();
            bool locatorIsValid = false;
            logger.Info(LogCyvovelContext.Player, $"-Starting to find element for instruction number {instruction.Number} with Id {instruction.Uid}");

            // If the rule's pre-scroll already located the element, it is returned as Found under
            // a fresh random id, because no selector produced it, and no selector is tried.
            var preScrolledElement = await RuleDrivenPreparation.ScrollToValueAsync(instruction, ruleObject, webAutomationIntegrator, token);
            if (preScrolledElement != null)
            {
                logger.Info(LogCyvovelContext.Player, "[PreScrollToValue] Returning pre-scrolled element directly");
                result.SeleniumElement = preScrolledElement;
                result.LocatorRunStatuses[Guid.NewGuid()] = FindElementResultStatus.Found;
                return (result, false, null);
            }
            
            // One skip set serves the whole walk, so a partial path shown to be absent for one
            // selector is not queried again for the next.
            var previousFullXPathCheckedPartially = new HashSet<string>();

            if (instruction.Selectors != null)
            {
                foreach (var originalSelector in instruction.Selectors)
                {
                    // When a specific selector id is given, every other selector is passed over
                    // without a status entry.
                    if (specificSelectorId.HasValue && originalSelector.Id != specificSelectorId)
                        continue;
                    // Cancellation is checked before each selector. The selector that would have
                    // run gets TimeoutCancelled, and the walk stops.
                    if (token.IsCancellationRequested)
                    {
                        logger.Info(LogCyvovelContext.Player, $"Timeout occurred before trying selector: {originalSelector.Id}");
                        result.LocatorRunStatuses[originalSelector.Id] = FindElementResultStatus.TimeoutCancelled;
                        seleniumTimeout = true;
                        break;
                    }
                    var webSelector = new WebSelector(originalSelector);

                    LocatorRunResult locatorRunResult = await FindByOneSelector(instruction, webAutomationIntegrator, webSelector, token, previousFullXPathCheckedPartially, takeFirstInCaseOfMultipleResults);

                    logger.Info(LogCyvovelContext.Player, $"result for selector: {locatorRunResult.Status} id: {originalSelector.Id} type: {originalSelector.Type}");

                    result.LocatorRunStatuses[originalSelector.Id] = locatorRunResult.Status;
                    result.TextConditionStatuses[originalSelector.Id] = locatorRunResult.TextConditionStatus;
                    // ActualXpath is overwritten on every pass, so after the walk it belongs to
                    // the last selector tried, not necessarily one that matched.
                    result.ActualXpath = locatorRunResult.ActualXpath;

                    if (!string.IsNullOrEmpty(locatorRunResult.CoordinateFinderErrorMessage))
                    {
                        // Coordinate-finder error messages are kept per selector id for the
                        // caller.
                        result.LocatorMessages[originalSelector.Id] = locatorRunResult.CoordinateFinderErrorMessage;
                    }

                    // A timeout inside a selector ends the walk, and later selectors are not
                    // tried.
                    if (locatorRunResult.Status == FindElementResultStatus.TimeoutCancelled)
                    {
                        logger.Info(LogCyvovelContext.Player, $"Timeout detected for selector {originalSelector.Id}: {locatorRunResult.ActualXpath}");
                        seleniumTimeout = true;
                        break;
                    }
                    // An element is taken only on Found, or on FoundAndNotDisplayed for
                    // instructions converted from Player2. Any status not handled in these
                    // branches, such as NotFound, Skipped, InvalidSelector or FoundAndEnabled,
                    // moves on to the next selector.
                    if (
                        locatorRunResult.Status == FindElementResultStatus.Found ||
                        (locatorRunResult.Status == FindElementResultStatus.FoundAndNotDisplayed &&
                         instruction.ConvertedFromPlayer2)
                        )
                    {
                        result.SeleniumElement = locatorRunResult.SeleniumElement;
                        locatorIsValid = true;
                        break;
                    }
                    else if (locatorRunResult.Status == FindElementResultStatus.MultipleResults && ruleObject != null && ruleObject.TableData != null)
                    {
                        break;
                    }
                    else if (locatorRunResult.Status == FindElementResultStatus.MultipleResultsFoundByTable ||
                       locatorRunResult.Status == FindElementResultStatus.FoundWithMismatchColumn ||
                       locatorRunResult.Status == FindElementResultStatus.FoundInRowWithMismatchColumn ||
                       locatorRunResult.Status == FindElementResultStatus.FoundRowButNotFoundColumn ||
                       locatorRunResult.Status == FindElementResultStatus.MultipleResultAndCannotSelectByTable ||
                       locatorRunResult.Status == FindElementResultStatus.FoundInRowButNotFoundInnerElement ||
                       locatorRunResult.Status == FindElementResultStatus.FoundButInnerElementNotFound
                        )
                    {
                        locatorIsValid = true;
                        break;
                    }
                       
                }
            }
            // mismatchColumnsInTable holds whatever the table finders stored during this walk, or
            // null if none did.
            return (result, seleniumTimeout, mismatchColumnsInTable);
        }

        /// <summary>
        /// Runs one selector and reduces its raw matches to a LocatorRunResult. Disabled selectors
        /// give Skipped. LOCATION selectors go to the coordinate finder, JavaScript selectors to
        /// GetElementsMatchingScript, and all others to a Selenium By query with a partial-XPath
        /// fallback. The matches then pass the text condition and either the table finder or the
        /// tooltip, text, readonly and display filters. Those filters choose between returning the
        /// first match, the only match, a scrolled-into-view match or the filtered list.
        /// Cancellation and invalid selectors become statuses; other exceptions propagate.
        /// </summary>
        private async Task<LocatorRunResult> FindByOneSelector(PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator, WebSelector webSelector, CancellationToken token, HashSet<string> previousFullXPathCheckedPartially, bool? takeFirstInCaseOfMultipleResults=false)
        {
            // Only an explicit false disables a selector; a null IsEnabled counts as enabled.
            if (webSelector.IsEnabled.HasValue && !webSelector.IsEnabled.Value)
                return new LocatorRunResult
                {
                    Status = FindElementResultStatus.Skipped
                };
            logger.Info(LogCyvovelContext.Player, $"start find by one selector");
            logger.Info(LogCyvovelContext.Player, $"instruction.RecordingTabId is:{instruction.RecordingTabId}");
            logger.Info(LogCyvovelContext.Player, $"instruction.RecordingOpenedTabId is:{instruction.RecordingOpenedTabId}");
            string? partialXpath = null;

            TextConditionStatus textConditionStatus = TextConditionStatus.NotDefined;

            List<IWebElement> elements = new List<IWebElement>();
            try
            {
                // A cancelled token returns early only for scripts whose scriptBuilderVersion
                // compares equal to or greater than the version below. Older scripts carry on with
                // the search even after cancellation.
                if (token.IsCancellationRequested)
                {
                    if (CustomVersionComparer.Compare(instruction.scriptBuilderVersion, "25.12.11") == VersionComparisonResult.Greater ||
                        CustomVersionComparer.Compare(instruction.scriptBuilderVersion, "25.12.11") == VersionComparisonResult.Equal)
                    {
                        logger.Info(LogCyvovelContext.Player, "Timeout occurred when trying to find element with selector: " + webSelector.Value);
                        return new LocatorRunResult()
                        {
                            Status = FindElementResultStatus.TimeoutCancelled,
                        };
                    }
                }

                // The editable value is read before Resolve receives the selector. This value is
                // what the text condition is later matched against.
                var replacement = RecordedSelectorText.EditableValueOf(instruction);
                RecordedSelectorText.Resolve(webSelector, instruction);
                logger.Info(LogCyvovelContext.Player, "final web selector value: " + webSelector.Value);

                // A LOCATION selector is told by its type, as the player makes it (with MustBeRunWith NA).
                if (webSelector.Type == SelectorType.Location && webSelector.LocationData != null)
                {

                    // Warning instructions never use coordinates and report Skipped, so the walk
                    // continues with the next selector.
                    if (instruction.IsWarning == true)
                    {
                        logger.Info(LogCyvovelContext.Player, "Skipping LOCATION selector for warning instruction");
                        return new LocatorRunResult()
                        {
                            Status = FindElementResultStatus.Skipped,
                        };
                    }

                    // Handle LOCATION selector using coordinate-based finding
                    var locationResult = FindByLocationSelector(webSelector, instruction, webAutomationIntegrator, token);
                    // The coordinate finder signals a hit as Success, and that hit becomes the
                    // single raw match here. Any other outcome is returned as is, together with
                    // its error message.
                    if (locationResult.Status == FindElementResultStatus.Success && locationResult.SeleniumElement != null)
                    {
                        elements.Add((IWebElement)locationResult.SeleniumElement.Element);
                    }
                    else
                    {
                        // Return the error result from coordinate finder
                        return locationResult;
                    }
                }
                else if (webSelector.MustBeRunWith != MustBeRunWith.JavaScript)
                {
                    var findBy = GetFindBy(webSelector);
                    elements = FindBy(findBy, webAutomationIntegrator, false);

                    // The partial-XPath fallback applies only to XPath selectors that hold a full
                    // XPath and found nothing. The shortened path it used becomes ActualXpath.
                    if (elements.Count == 0 && webSelector.MustBeRunWith == MustBeRunWith.XPath && webSelector.IsFullXpath())
                    {
                        var elementsTuple = FindByPartialXpath(webSelector.Value, webAutomationIntegrator, false, instruction, previousFullXPathCheckedPartially);
                        elements = elementsTuple.Elements;
                        partialXpath = elementsTuple.CheckedPartialXpath;
                        logger.Info(LogCyvovelContext.Player, "| Found " + elements.Count + " elements - find findBy partial: " + findBy.ToString());
                    }
                }
                else
                {
                    try
                    {
                        // A trailing semicolon is dropped because the expression is later suffixed
                        // with a method call. For example, document.getElementById('a'); becomes
                        // document.getElementById('a'), and .setAttribute(...) is then appended.
                        if (webSelector.Value.EndsWith(';'))
                        {
                            webSelector.Value = webSelector.Value.Remove(webSelector.Value.Length - 1, 1);
                        }
                        elements = GetElementsMatchingScript(webSelector.Value, webAutomationIntegrator);
                    }
                    catch (Exception)
                    {
                        // A failure here is logged, and the raw match list stays empty.
                        logger.Error(LogCyvovelContext.Player, "Invalid JavaScript selector");
                    }
                }

                // With a text condition, only matches whose text satisfies it against the editable
                // value survive, and textConditionStatus records whether any did. Without a text
                // condition the status stays NotDefined.
                if (!string.IsNullOrEmpty(webSelector.TextCondition))
                {
                    var replacementIsPattern = FoundElementRules.IsPatternValue(instruction, replacement);
                    elements = elements
                        .Where(element => ValidateByTextSelector(webSelector, replacement, element, replacementIsPattern))
                        .ToList();
                    textConditionStatus = elements.Any() ? TextConditionStatus.Found : TextConditionStatus.NotFound;
                    logger.Info(LogCyvovelContext.Player, "| Found " + elements.Count + " element after validation text condition");
                }


                // An empty list ends the search here. For converted Player2 instructions that
                // validate text, SimilarHierarchyRescue first gets one chance to supply an
                // element, which is reported as Found with its text condition marked Found.
                if (elements.Count == 0)
                {
                    if (instruction.ConvertedFromPlayer2 && webSelector.MustValidateText())
                    {
                        var similarResult = SimilarHierarchyRescue.Find(webSelector, webAutomationIntegrator);
                        if (similarResult != null)
                        {
                            logger.Info(LogCyvovelContext.Player, "ConvertedFromPlayer2: found element with same text and similar hierarchy (one index differs)");
                            // ActualXpath falls back to the selector's own value when no partial
                            // path was used.
                            if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                            return new LocatorRunResult()
                            {
                                SeleniumElement = similarResult,
                                Status = FindElementResultStatus.Found,
                                ActualXpath = partialXpath,
                                TextConditionStatus = TextConditionStatus.Found,
                            };
                        }
                    }
                    logger.Info(LogCyvovelContext.Player, $"done find by one selector");
                    if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                    // With no elements and no status given, BuildLocatorRunResult returns
                    // NotFound.
                    return BuildLocatorRunResult(instruction, elements, textConditionStatus, partialXpath);
                }

                // When a rule is active, the instruction has table data and there is no element to
                // focus first, the table search replaces the filters below entirely.
                if (ruleObject != null && instruction.TableData != null && instruction.ElementToFocusBeforeOn == null)
                {
                    var isRowWithOneMismatch = false;
                    var tableFinder = SeleniumTablePlayerFactory.Create(instruction.TableData, webAutomationIntegrator, instructionExecuteManager, instruction, rules, instruction.RuleId);
                    tableFinder.IndicationQueue = IndicationQueue;
                    tableFinder.IsAiHealingAvailable = IsAiHealingAvailable;
                    var (newElements, newMismatchColumnInTable, isRecordedRow, isInnerElementNotFound) = await tableFinder.FindCellInTable(elements, token);
                    if (newMismatchColumnInTable != null)
                    {
                        this.mismatchColumnsInTable = newMismatchColumnInTable;
                        // A row that differs from the recording in exactly one column counts as
                        // close enough to skip the rule-data retry below.
                        isRowWithOneMismatch = mismatchColumnsInTable.Any(row => row.Value.Count == 1);
                    }
                    
                    logger.Info(LogCyvovelContext.Player, $"done find by one selector with {elements.Count} elements.");
                    // The rule's stored table data is tried when all three hold: the instruction's
                    // own data did not give exactly one cell, the map holds the instruction's rule
                    // id, and no row had a single mismatch.
                    if (newElements.Count != 1 && rules.Any(x => (x.Key == instruction.RuleId)) && !isRowWithOneMismatch)
                    {
                        logger.Info(LogCyvovelContext.Player, $"trying to find element by rule data from the local files.");

                        var rule = rules.First(x => (x.Key == instruction.RuleId)).Value;
                        if (rule.TableData != null)
                        {
                            // The instruction's row strategy is written into the rule's table data
                            // in place, so the rule object kept in the map carries that strategy
                            // afterwards too.
                            rule.TableData.FindRowStrategy = instruction.TableData.FindRowStrategy;
                            tableFinder = SeleniumTablePlayerFactory.Create(rule.TableData, webAutomationIntegrator, instructionExecuteManager, instruction, rules, instruction.RuleId);
                            tableFinder.IndicationQueue = IndicationQueue;
                            tableFinder.IsAiHealingAvailable = IsAiHealingAvailable;
                            (newElements, newMismatchColumnInTable, isRecordedRow, isInnerElementNotFound) = await tableFinder.FindCellInTable(elements, token);
                            if (newMismatchColumnInTable != null)
                                mismatchColumnsInTable = newMismatchColumnInTable;
                        }
                    }
                    if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                    // A null status from DetermineTableErrorStatus lets the element count choose
                    // between Found and MultipleResults.
                    var status = DetermineTableErrorStatus(instruction, isRecordedRow, isInnerElementNotFound, newElements, mismatchColumnsInTable);
                    return BuildLocatorRunResult(instruction, newElements, textConditionStatus, partialXpath, status:status);
                }

                // Every filter reads the same raw list, except the display filter, which reads the
                // readonly survivors. Their results feed the branches below, which are checked in
                // order.
                var elementsWithTooltips = FilterByTooltip(elements);
                var elementsWithText = FilterByText(elements, instruction, webSelector);
                var readonlyFiltered = FilterByReadonlyAttribute(elements, instruction);
                var shownElements = FilterByDisplay(readonlyFiltered, instruction);

                // When nothing passes the display filter but exactly one match is a tooltip whose
                // parent is displayed, the parent is returned instead of the tooltip.
                if (shownElements.Count ==0 && elementsWithTooltips.Count == 1 && IsElementDisplayed(elementsWithTooltips.First().FindElement(By.XPath("./..")))) 
                {
                    logger.Info(LogCyvovelContext.Player, "| Trying with elementsWithTooltip");
                    elements = new List<IWebElement>() { elementsWithTooltips.First().FindElement(By.XPath("./..")) };
                    logger.Info(LogCyvovelContext.Player, "| Found " + elements.Count + " element with toolip");

                    logger.Info(LogCyvovelContext.Player, $"done find by one selector");
                    if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                    return BuildLocatorRunResult(instruction, elements, textConditionStatus, partialXpath);
                }
                else if (shownElements != null && elements.Count > 1 && instruction.InCaseOfMultipleChooseFirstDisplayedOrFirst == true)
                {
                    // If InCaseOfMultipleChooseFirstDisplayedOrFirst is true, return the first displayed element
                    // or first element if none are displayed
                    if (shownElements != null && shownElements.Count > 0)
                    {
                        logger.Info(LogCyvovelContext.Player, "Returning first displayed element as InCaseOfMultipleChooseFirstDisplayedOrFirst = true");
                        var firstDisplayedElement = new List<IWebElement>(1) { shownElements[0] };
                        if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                        return BuildLocatorRunResult(instruction, firstDisplayedElement, textConditionStatus, partialXpath);
                    }
                    else
                    {
                        // Fallback to original behavior if no displayed elements
                        var firstElementWithText = new List<IWebElement>(1) { elementsWithText.Count > 0 ? elementsWithText[0] : elements[0] };
                        if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                        return BuildLocatorRunResult(instruction, firstElementWithText, textConditionStatus, partialXpath);
                    }
                }
                else if (elements.Count == 1 && elementsWithText.Count == 0)
                {
                    logger.Info(LogCyvovelContext.Player, $"Returning one element");

                    logger.Info(LogCyvovelContext.Player, $"done find by one selector");
                    return BuildLocatorRunResult(instruction, elements, textConditionStatus, partialXpath, FindElementResultStatus.FoundAndEnabled);
                }
                else if (elements.Count == 1 && shownElements.Count == 0)
                {
                    IWebElement selectedElement = elements[0];
                    
                    // Try scrolling to reveal the element
                    bool scrolled = TryScrollIntoView(selectedElement, webAutomationIntegrator);
                    
                    // If scrolling worked, re-check accessibility
                    if (scrolled && IsElementDisplayed(selectedElement))
                    {
                        logger.Info(LogCyvovelContext.Player, $"Element is now displayed after scrolling");
                        shownElements = new List<IWebElement> { selectedElement };
                        elements = shownElements;
                    }
                    else
                    {
                        // Ancestor container scroll — find a scrollable ancestor and scroll it
                        // until the element becomes visible.
                        var isInteractive =
                            instruction.CommandType != "CAPTURE_ELEMENT_INTO_PARAM" &&
                            instruction.CommandType != "VALIDATE_ELEMENT" &&
                            instruction.CommandType != "VALIDATE_ELEMENT_ATTRIBUTE";
                        // The container scroll can throw OperationCanceledException when its time
                        // cap or the caller's token fires. That ends this selector as
                        // TimeoutCancelled.
                        if (isInteractive && await TryScrollAncestorContainer(selectedElement, instruction, webAutomationIntegrator, token) && IsElementDisplayed(selectedElement))
                        {
                            logger.Info(LogCyvovelContext.Player, "Element is now displayed after ancestor container scroll");
                            shownElements = new List<IWebElement> { selectedElement };
                            elements = shownElements;
                        }
                        else
                        {
                            logger.Info(LogCyvovelContext.Player, "Returning one element even that there is an indication it is not displayed");
                            logger.Info(LogCyvovelContext.Player, $"done find by one selector");
                            if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
                            
                            // Determine the appropriate result status based on command type
                            // For VALIDATE_ELEMENT, always return Found so validation runs properly
                            // For other commands, return FoundAndNotDisplayed to trigger proper handling
                            if (instruction.CommandType != "CAPTURE_ELEMENT_INTO_PARAM" &&
                                instruction.CommandType != "VALIDATE_ELEMENT")
                            {
                                // VALIDATE_ELEMENT_ATTRIBUTE is excluded from the container scroll
                                // above, but it still ends here with FoundAndNotDisplayed.
                                return BuildLocatorRunResult(instruction, elements, textConditionStatus, partialXpath, FindElementResultStatus.FoundAndNotDisplayed); // For other commands, still return FoundAndNotDisplayed
                            }
                            else
                            {
                                // For CAPTURE_ELEMENT_INTO_PARAM and VALIDATE_ELEMENT, treat hidden element as Found so the command can complete
                                shownElements = elements;
                            }
                        }
                    }
                }

                // When no branch returned, the displayed, readonly-passing elements remain. A
                // hidden single match for CAPTURE_ELEMENT_INTO_PARAM or VALIDATE_ELEMENT was
                // placed in shownElements above, so it survives this step.
                elements = shownElements;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation raised anywhere above, including the 30-second cap inside
                // TryScrollAncestorContainer, becomes TimeoutCancelled, which ends the selector
                // walk.
                logger.Info(ex, LogCyvovelContext.Player, "Operation cancelled due to timeout for selector: " + webSelector.Value);
                logger.Info(LogCyvovelContext.Player, $"done find by one selector");
                return new LocatorRunResult()
                {
                    Status = FindElementResultStatus.TimeoutCancelled,
                };
            }
            catch (WebDriverException ex) when (ex is InvalidSelectorException || ex.Message.Contains("invalid argument: invalid locator"))
            {
                // Malformed locators become InvalidSelector, so the walk moves on to the next
                // selector. Other WebDriver errors are not caught here.
                logger.Error(ex, LogCyvovelContext.Player, "Invalid selector exception");
                logger.Info(LogCyvovelContext.Player, $"done find by one selector");
                return new LocatorRunResult()
                {
                    Status = FindElementResultStatus.InvalidSelector,
                };
            }

            if (elements != null)
            {
                logger.Info(LogCyvovelContext.Player, "| Returning " + elements.Count + " elements ");
            }
            else
            {
                logger.Info(LogCyvovelContext.Player, "| Returning 0 elements ");
            }
            logger.Info(LogCyvovelContext.Player, $"done find by one selector");
            if (string.IsNullOrEmpty(partialXpath)) partialXpath = webSelector.Value;
            // takeFirstInCaseOfMultipleResults matters only on this final path; the earlier
            // returns never collapse a list to its first element.
            return BuildLocatorRunResult(instruction, elements, textConditionStatus, partialXpath, takeFirstInCaseOfMultipleResults: takeFirstInCaseOfMultipleResults);
        }
        /// <summary>
        /// Rewrites an exact text() comparison against a quoted literal into a
        /// whitespace-insensitive one. For example, //a[text()='Save'] becomes
        /// //a[normalize-space(text()) = normalize-space('Save')].
        /// </summary>
        public static string NormalizeTextComparison1(string selector)
        {
            string pattern = @"text\(\)\s*=\s*['""](?<value>[^'""]+)['""]";

            var match = Regex.Match(selector, pattern);
            if (match.Success)
            {
                string value = match.Groups["value"].Value;

                if (!value.Contains("normalize-space"))
                {
                    selector = Regex.Replace(selector, pattern, m => $"normalize-space(text()) = normalize-space('{m.Groups["value"].Value}')");
                }
            }
            return selector;
        }

        /// <summary>
        /// Handles normalize-space(text()) compared with a bare literal. For example,
        /// normalize-space(text())='Save' becomes normalize-space(text()) =
        /// normalize-space('Save').
        /// </summary>
        public static string NormalizeTextComparison2(string selector)
        {
            string pattern = @"normalize-space\(text\(\)\)\s*=\s*['""](?<value>[^'""]+)['""]";

            var match = Regex.Match(selector, pattern);

            if (match.Success)
            {
                string value = match.Groups["value"].Value;

                if (!value.Contains("normalize-space"))
                {
                    selector = Regex.Replace(selector, pattern, m => $"normalize-space(text()) = normalize-space('{m.Groups["value"].Value}')");
                }
            }
            return selector;
        }

        /// <summary>
        /// Handles text() compared with normalize-space of a literal by normalizing the left side
        /// as well. For example, text()=normalize-space("Save") becomes normalize-space(text()) =
        /// normalize-space('Save'), written with single quotes.
        /// </summary>
        public static string NormalizeTextComparison3(string selector)
        {
            string pattern = @"text\(\)\s*=\s*normalize-space\(['""](?<value>[^'""]+)['""]\)";

            var match = Regex.Match(selector, pattern);

            if (match.Success)
            {
                selector = Regex.Replace(selector, pattern, m => $"normalize-space(text()) = normalize-space('{m.Groups["value"].Value}')");
            }
            return selector;
        }

        /// <summary>
        /// Turns the filtered list into a result: none gives NotFound, several give MultipleResults
        /// with every element wrapped, and one gives Found with that element. A supplied status
        /// overrides the default in each case. takeFirstInCaseOfMultipleResults makes several
        /// matches behave like one by taking the first. For example, two elements with takeFirst
        /// true and no status give Found with the first element and partialXpath as ActualXpath.
        /// </summary>
        public LocatorRunResult BuildLocatorRunResult(PlayableScriptWebInstruction instruction, List<IWebElement> elements, TextConditionStatus textConditionStatus, string partialXpath, FindElementResultStatus? status = null, bool? takeFirstInCaseOfMultipleResults = false)
        {

            IWebElement? element = null;
            logger.Info(LogCyvovelContext.Player, "| Found " + elements.Count + " elements after validation");
            // The empty result carries no ActualXpath, unlike the other two results.
            if (elements.Count == 0)
            {
                return new LocatorRunResult()
                {
                    Status = status ?? FindElementResultStatus.NotFound,
                    TextConditionStatus = textConditionStatus
                };
            }
            else if (elements.Count > 1)
            {
                if (takeFirstInCaseOfMultipleResults != true)
                {
                    // Wrapping goes through ConvertToSeleniumElementWrapper, so select options in
                    // the list are replaced by their select element too.
                    var seleniumElements = elements.Select(x => ConvertToSeleniumElementWrapper(instruction, x)).ToList();
                    return new LocatorRunResult()
                    {
                        SeleniumElements = seleniumElements,
                        Status = status?? FindElementResultStatus.MultipleResults,
                        ActualXpath= partialXpath,
                        TextConditionStatus = textConditionStatus
                    };
                }
            }
            if (elements.Count == 1 || ( elements.Count > 1 && takeFirstInCaseOfMultipleResults == true))
            {
                element = elements.First();
            }
            return new LocatorRunResult()
            {
                SeleniumElement = ConvertToSeleniumElementWrapper(instruction, element),
                Status = status?? FindElementResultStatus.Found,
                ActualXpath = partialXpath,
                TextConditionStatus = textConditionStatus,
            };
        }

        /// <summary>
        /// Combines Selenium's Displayed flag with the element's size through FoundElementRules.
        /// Any exception, such as one from a stale element, counts as not displayed.
        /// </summary>
        public bool IsElementDisplayed(IWebElement element)
        {
            try
            {
                var isDisplayed = element.Displayed;
                var elementSize = element.Size;
                logger.Info(LogCyvovelContext.Player, "element width: " + elementSize.Width + " element height: " + elementSize.Height);

                return FoundElementRules.IsDisplayed(isDisplayed, elementSize.Width, elementSize.Height);
            }
            catch (Exception e)
            {
                logger.Error(e, LogCyvovelContext.Player, "failed to calidate element displayed");
                return false;
            }
        }

        /// <summary>
        /// When the rules waive the filter, the same list instance is returned. Otherwise each
        /// element's tag name and readonly attribute are judged against the instruction and the
        /// current rule.
        /// </summary>
        private List<IWebElement> FilterByReadonlyAttribute(List<IWebElement> elements, PlayableScriptWebInstruction instruction)
        {
            List<IWebElement> elementsWithReadonlyFilter = new List<IWebElement>();
            if (FoundElementRules.WaivesReadonlyFilter(instruction, ruleObject))
                elementsWithReadonlyFilter = elements;
            else
                elementsWithReadonlyFilter = elements
                    .Where(element => FoundElementRules.PassesReadonlyFilter(element.TagName,
                        element.GetAttribute("readonly"),
                        instruction,
                        ruleObject
                    ))
                    .ToList();
            logger.Info(LogCyvovelContext.Player, "| Found " + elementsWithReadonlyFilter.Count + " element after read only attribute filtering");
            return elementsWithReadonlyFilter;
        }

        /// <summary>
        /// Location is checked unless the current rule turns it off, and it is also checked when
        /// there is no rule. Text is compared with the recording only when FoundElementRules says
        /// this selector and instruction require it.
        /// </summary>
        private List<IWebElement> FilterByText(List<IWebElement> elements, PlayableScriptWebInstruction instruction, WebSelector webSelector)
        {
            bool shouldUseValidateByLocation = ruleObject?.ShouldUseValidateByLocation ?? true;

            var elementsWithText = elements
                    .Where(element => (!shouldUseValidateByLocation || IsLocationValid(element, instruction)))
                    .Where(element =>
                        (!FoundElementRules.MustValidateText(webSelector, instruction) || ValidateByText(instruction, element))
                    ).ToList();
            logger.Info(LogCyvovelContext.Player, "| Found " + elementsWithText.Count + " element after validation text filtering");
            return elementsWithText;
        }

        /// <summary>
        /// An element counts as a tooltip when its role is tooltip or its class contains tooltip
        /// anywhere, as in my-tooltip-box.
        /// </summary>
        private List<IWebElement> FilterByTooltip(List<IWebElement> elements)
        {
            var elementsWithTooltips = elements.Where(x =>
                (x.GetAttribute("role") == "tooltip") ||
                (x.GetAttribute("class") != null && x.GetAttribute("class").Contains("tooltip"))
            ).ToList();
            logger.Info(LogCyvovelContext.Player, "| Found " + elementsWithTooltips.Count + " element after tooltip filtering");
            return elementsWithTooltips;
        }

        /// <summary>
        /// Each element is judged together with whether it is the sole candidate, so the rules can
        /// treat a lone element differently from one among several.
        /// </summary>
        private List<IWebElement> FilterByDisplay(List<IWebElement> elements, PlayableScriptWebInstruction instruction)
        {
            var shownElements = new List<IWebElement>();
            shownElements = elements.Where(
                element => FoundElementRules.PassesDisplayFilter(IsElementDisplayed(element), elements.Count == 1, instruction,ruleObject)
            ).ToList();
            logger.Info(LogCyvovelContext.Player, "| Found " + shownElements.Count + " element after display text filtering");
            return shownElements;
        }

        /// <summary>
        /// Attempts to scroll to bring an element into view and checks if it becomes displayed
        /// </summary>
        /// <param name="element">The element to scroll to</param>
        /// <param name="webAutomationIntegrator">The Selenium integrator for executing scroll operations</param>
        /// <returns>True if element is displayed after scrolling, false otherwise</returns>
        private bool TryScrollIntoView(IWebElement element, IWebAutomationIntegrator webAutomationIntegrator)
        {
            // Both waits block the calling thread with Thread.Sleep, adding up to 300 ms in total.
            // The JavaScript scroll is tried whenever the mouse scroll throws or leaves the
            // element hidden.
            try
            {
                // First try native Selenium scroll (preferred method)
                try
                {
                    webAutomationIntegrator.ScrollByMouse(element);
                    // Give time for the scroll to complete and any animations to finish
                    System.Threading.Thread.Sleep(100);
                    
                    if (IsElementDisplayed(element))
                    {
                        return true;
                    }
                }
                catch
                {
                    // If native scroll fails, continue to JavaScript fallback
                }

                // Fallback: Use JavaScript scrollIntoView
                try
                {
                    // arguments[0] refers to the element passed after the script, which is
                    // scrolled to the center of the view on both axes.
                    webAutomationIntegrator.ExecuteJS("arguments[0].scrollIntoView({block: 'center', inline: 'center'});", element);
                    // Give time for the scroll to complete
                    System.Threading.Thread.Sleep(200);
                    
                    if (IsElementDisplayed(element))
                    {
                        return true;
                    }
                }
                catch
                {
                    // JavaScript scroll failed too
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.Player, "Error in TryScrollIntoView");
                return false;
            }
        }

        /// <summary>
        /// When an element is not displayed, finds its first scrollable ancestor via JS and
        /// scrolls that container until the recorded value becomes visible.
        /// Returns true if the target was found after scrolling.
        /// </summary>
        private async Task<bool> TryScrollAncestorContainer(IWebElement element,
            PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator,
            CancellationToken token)
        {
            try
            {
                // The container search and scroll are capped at 30 seconds, or less if the
                // caller's token fires first. Cancellation that surfaces as
                // OperationCanceledException is rethrown below.
                using var scrollCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(scrollCts.Token, token);
                token = linkedCts.Token;

                logger.Info(LogCyvovelContext.Player, "[AncestorScroll] Element not displayed — looking for scrollable ancestor");
                // Each stage is reported to the indication queue under the instruction's id:
                // detecting, container found, scrolling, then target found or not found.
                IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.DETECTING"));

                // JS: walk up from element to first scrollable ancestor, build XPath chain,
                // and detect scroll direction: "down" or "up"
                var result = webAutomationIntegrator.ExecuteAndReturnJS(@"var el = arguments[0];
            function gx(n) {
                if (!n || n === document.documentElement) return '/html[1]';
                var p = [];
                while (n && n.nodeType === 1) {
                    var i = 1, s = n.previousSibling;
                    while (s) { if (s.nodeType === 1 && s.tagName === n.tagName) i++; s = s.previousSibling; }
                    p.unshift(n.tagName.toLowerCase() + '[' + i + ']');
                    n = n.parentNode;
                }
                return '/' + p.join('/');
            }
            var handleSel = '[role=""scrollbar""],[id*=""scroll""][id*=""hdl""],[id*=""scroll""][id*=""thumb""],[id*=""scroll""][id*=""handle""],[class*=""scrollbar""][class*=""handle""],[class*=""scrollbar""][class*=""thumb""],[class*=""scroll-thumb""],[class*=""scroll-handle""]';

            var scrollContainer = null;
            var customHandle = null;
            var anc = el.parentElement;
            while (anc && anc !== document.documentElement && anc !== document.body) {
                var h = anc.querySelector(handleSel);
                if (h) { scrollContainer = anc; customHandle = h; break; }
                if (anc.parentElement && anc.parentElement !== document.body) {
                    h = anc.parentElement.querySelector(handleSel);
                    if (h) { scrollContainer = anc.parentElement; customHandle = h; break; }
                }
                var cs = window.getComputedStyle(anc);
                var ovY = cs.overflowY; var ovX = cs.overflowX;
                if (((ovY === 'auto' || ovY === 'scroll' || ovY === 'overlay') && anc.scrollHeight > anc.clientHeight)
                    || ((ovX === 'auto' || ovX === 'scroll' || ovX === 'overlay') && anc.scrollWidth > anc.clientWidth)) {
                    scrollContainer = anc; break;
                }
                anc = anc.parentElement;
            }
            if (!scrollContainer) return null;

            var direction = 'down';
            var eRect = el.getBoundingClientRect();
            if (eRect.width === 0 && eRect.height === 0) {
                var siblings = el.closest('tbody,ul,ol,div')?.children;
                if (siblings) {
                    var foundEl = false, foundVisible = false;
                    for (var si = 0; si < siblings.length; si++) {
                        var sib = siblings[si];
                        if (sib === el || sib.contains(el)) { foundEl = true; }
                        var sr = sib.getBoundingClientRect();
                        if (!foundVisible && sr.height > 0 && sr.width > 0) { foundVisible = true; }
                        if (foundEl && foundVisible) break;
                    }
                    direction = (foundEl && !foundVisible) ? 'up' : 'down';
                }
            } else {
                var cRect = scrollContainer.getBoundingClientRect();
                if (eRect.top < cRect.top) direction = 'up';
            }

            var containerTag = scrollContainer.cloneNode(false).outerHTML;
            return JSON.stringify({
                containerXpath: gx(scrollContainer),
                containerTag: containerTag.length > 300 ? containerTag.substring(0, 300) : containerTag,
                handleXpath: customHandle ? gx(customHandle) : null,
                trackXpath: customHandle && customHandle.parentElement ? gx(customHandle.parentElement) : null,
                direction: direction
            });", new SeleniumElementWrapper(element))?.ToString();

                // The script returns null when no ancestor below body qualifies. An ancestor
                // qualifies if one of its descendants, or one of its parent's descendants, matches
                // the custom scrollbar handle selector list. It also qualifies if its computed
                // overflow on an axis is auto, scroll or overlay and its content is larger than
                // its box. XPaths are absolute indexed paths such as /html[1]/body[1]/div[2].
                // Direction is up when the element's top is above the container's top. A zero-size
                // element is judged by its siblings under the nearest tbody, ul, ol or div: up
                // only if it is among them and none has a nonzero box.
                if (string.IsNullOrEmpty(result))
                {
                    logger.Info(LogCyvovelContext.Player, "[AncestorScroll] No scrollable ancestor found");
                    return false;
                }

                // A malformed payload makes parsing throw, and the catch below treats that as
                // failure. containerXpath and containerTag are read with GetProperty, so both must
                // be present. Handle, track and direction are optional, and direction defaults to
                // down.
                var scrollData = JsonSerializer.Deserialize<JsonElement>(result);
                var containerXpath = scrollData.GetProperty("containerXpath").GetString();
                var containerTag = scrollData.GetProperty("containerTag").GetString();
                var handleXpath = scrollData.TryGetProperty("handleXpath", out var hx) && hx.ValueKind != JsonValueKind.Null ? hx.GetString() : null;
                var trackXpath = scrollData.TryGetProperty("trackXpath", out var tx) && tx.ValueKind != JsonValueKind.Null ? tx.GetString() : null;
                var direction = scrollData.TryGetProperty("direction", out var d) ? d.GetString() ?? "down" : "down";

                // An empty container path cannot anchor the target search, so the scroll is
                // abandoned.
                if (string.IsNullOrEmpty(containerXpath))
                {
                    logger.Info(LogCyvovelContext.Player, "[AncestorScroll] Container XPath is empty");
                    return false;
                }

                logger.Info(LogCyvovelContext.Player, $"[AncestorScroll] Container: {containerTag}");
                logger.Info(LogCyvovelContext.Player, $"[AncestorScroll] Handle: {handleXpath ?? "none"}, Track: {trackXpath ?? "none"}, Direction: {direction}");
                IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.CONTAINER_FOUND"));

                // Find target word — prefer selectedValue variable, then DomElementText
                var selectedValueVar = instruction.Variables?.FirstOrDefault(v => v.Name == "selectedValue");
                // A non-empty selectedValue variable wins over the recorded DomElementText. An
                // empty or missing variable falls back to the recorded text.
                var targetWord = !string.IsNullOrEmpty(selectedValueVar?.Value) ? selectedValueVar.Value : instruction.DomElementText;

                // Without a word to look for there is nothing to scroll toward, so the step fails.
                if (string.IsNullOrEmpty(targetWord))
                {
                    logger.Info(LogCyvovelContext.Player, "[AncestorScroll] No target word — cannot use ScrollToValueByAiAsync");
                    return false;
                }

                // Build targetSearchXpath (handles special chars via XPathLiteral.Of)
                var literal = XPathLiteral.Of(targetWord);
                var targetSearchXpath = containerXpath +
                    $"//*[normalize-space()={literal} or contains(text(),{literal})]";

                logger.Info(LogCyvovelContext.Player, $"[AncestorScroll] Target word: '{targetWord}'");
                IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.SCROLLING"));
                // Passes the detected direction and any custom handle and track paths to the
                // rule-driven scroller. A non-null return means the target was reached.
                var result2 = await RuleDrivenPreparation.ScrollToValueAsync(containerXpath,
                    targetSearchXpath, targetWord, direction, webAutomationIntegrator, token,
                    handleXpath, trackXpath, false);

                if (result2 != null)
                {
                    logger.Info(LogCyvovelContext.Player, "[AncestorScroll] Target visible after scrolling");
                    IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.TARGET_FOUND"));

                    return true;
                }

                logger.Info(LogCyvovelContext.Player, "[AncestorScroll] Target not visible after scrolling");
                IndicationQueue?.Enqueue(new InstructionIndication(instruction.Uid, "SCROLL.TARGET_NOT_FOUND"));
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that FindByOneSelector reports TimeoutCancelled
                // instead of a plain scroll failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, including JSON or JavaScript failures, only means the container
                // scroll did not help.
                logger.Error(ex, LogCyvovelContext.Player, "[AncestorScroll] Failed");
                return false;
            }
        }

        /// <summary>
        /// Chooses a status for a table search, or null to let the element count decide. A missing
        /// inner element takes precedence: Validate instructions get FoundButInnerElementNotFound
        /// and others get FoundInRowButNotFoundInnerElement. With zero cells, FirstRow and LastRow
        /// strategies tell a recorded row that lacks the column apart from no row at all. Other
        /// strategies read the mismatch map: none gives MultipleResultsFoundByTable, a row with
        /// exactly one named mismatching column gives FoundInRowWithMismatchColumn, and otherwise
        /// MultipleResultAndCannotSelectByTable.
        /// </summary>
        private FindElementResultStatus? DetermineTableErrorStatus(PlayableScriptWebInstruction instruction, bool isRecordedRow, bool isInnerElementNotFound, List<IWebElement> tableElements, Dictionary<string, Dictionary<string, ColumnMismatchInfo>>? mismatchColumnsInTable)
        {
            FindElementResultStatus? status = null;

            if (isInnerElementNotFound)
            {
                status = instruction.ActionType == PlayableScriptWebActionType.Validate
                    ? FindElementResultStatus.FoundButInnerElementNotFound
                    :  FindElementResultStatus.FoundInRowButNotFoundInnerElement;
            }
            else if (tableElements.Count == 0)
            {
                if (instruction.TableData.FindRowStrategy == FindRowStrategy.FirstRow ||
                    instruction.TableData.FindRowStrategy == FindRowStrategy.LastRow)
                {
                    status = isRecordedRow ? FindElementResultStatus.FoundRowButNotFoundColumn : FindElementResultStatus.TableExistsButNotFoundRow;
                }
                else
                {
                    // When no row has a single mismatch, FirstOrDefault on the dictionary yields a
                    // default pair with a null Value, so the chain ends in null and the check is
                    // false.
                    var isThereRowWithOneMismatchColumn = mismatchColumnsInTable?.FirstOrDefault(row => row.Value.Count == 1).Value?.FirstOrDefault().Value?.ColumnName != null;
                    status = mismatchColumnsInTable == null ? FindElementResultStatus.MultipleResultsFoundByTable :
                            isThereRowWithOneMismatchColumn ? FindElementResultStatus.FoundInRowWithMismatchColumn : FindElementResultStatus.MultipleResultAndCannotSelectByTable;
                }
            }

            return status;
        }

        /// <summary>
        /// Passes the element's page coordinates and displayed flag to FoundElementRules, which
        /// judges them for the instruction.
        /// </summary>
        public bool IsLocationValid(IWebElement element, PlayableScriptWebInstruction instruction)
        {
            Point elementLocation = element.Location;
            return FoundElementRules.IsLocationValid(elementLocation.X, elementLocation.Y, element.Displayed, instruction);
        }

        /// <summary>
        /// The element's visible text, textContent and value attribute are all offered to the rule,
        /// so form fields whose text lives only in value can still match.
        /// </summary>
        public bool ValidateByTextSelector(WebSelector selector, string? textToMatch, IWebElement seleniumElement, bool textToMatchIsPattern = false)
        {
            return FoundElementRules.MatchesTextCondition(
                selector.TextCondition,
                textToMatch,
                seleniumElement.Text,
                seleniumElement.GetAttribute("textContent"),
                seleniumElement.GetAttribute("value"),
                textToMatchIsPattern);
        }

        /// <summary>
        /// Only a ChromiumSeleniumIntegrator is queried; any other integrator yields null, not an
        /// empty list.
        /// </summary>
        private List<IWebElement> FindBySelenium(By findBy, IWebAutomationIntegrator webAutomationIntegrator)
        {
            if (webAutomationIntegrator is ChromiumSeleniumIntegrator seleniumIntegrator)
            {
                var list = seleniumIntegrator.FindElements(findBy).ToList();
                logger.Debug(LogCyvovelContext.Player, "| Found " + list.Count + " elements - find findBy: " + findBy.ToString());
                return list.ToList();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null from FindBy becomes an empty list, so callers of this method always get a list.
        /// </summary>
        public List<IElementWrapper> FindByXPath(string xpath, IWebAutomationIntegrator webAutomationIntegrator)
        {
            var results = FindBy(By.XPath(xpath), webAutomationIntegrator, false) ?? new List<IWebElement>();
            return results.Select(element => (IElementWrapper)new SeleniumElementWrapper(element)).ToList();
        }

        /// <summary>
        /// Uses the same marker-attribute lookup as JavaScript selectors and wraps the results for
        /// callers outside this class.
        /// </summary>
        public List<IElementWrapper> GetElementsByJavaScript(string selector, IWebAutomationIntegrator webAutomationIntegrator)
        {
            return GetElementsMatchingScript(selector, webAutomationIntegrator)
                .Select(element => (IElementWrapper)new SeleniumElementWrapper(element))
                .ToList();
        }


        /// <summary>
        /// Returns null, not an empty list, when printLocatorOnly is set or when Selenium throws
        /// NoSuchElement or WebDriverTimeout. Other exceptions propagate to the caller.
        /// </summary>
        public List<IWebElement> FindBy(By findBy, IWebAutomationIntegrator webAutomationIntegrator, bool printLocatorOnly)
        {

            try
            {
                if (printLocatorOnly)
                {
                    logger.Info(LogCyvovelContext.Player, $" {findBy}");
                    return null;
                }

                return FindBySelenium(findBy, webAutomationIntegrator);

            }
            catch (NoSuchElementException)
            {
                logger.Debug(LogCyvovelContext.Player, "| No Such Element - find by: " + findBy.ToString());
                return null;
            }
            catch (WebDriverTimeoutException)
            {
                logger.Debug(LogCyvovelContext.Player, "| WebDriverTimeoutException - Could not find the element - find findBy: " + findBy.ToString());
                return null;
            }
        }

        /// <summary>
        /// Runs the selector as a JavaScript expression whose value must support setAttribute, such
        /// as a single element. It marks that value with a cyvovel-element attribute, finds it by
        /// XPath on the attribute, then removes the mark. Selectors starting with ** are not run
        /// and give an empty list. Any exception is swallowed, and the list is returned as it
        /// stood.
        /// </summary>
        private List<IWebElement> GetElementsMatchingScript(string selector, IWebAutomationIntegrator webAutomationIntegrator)
        {

            var list = new List<IWebElement>();
            try
            {
                if (!selector.StartsWith("**"))
                {
                    webAutomationIntegrator.ExecuteJS(selector + ".setAttribute(\"cyvovel-element\", \"true\")");
                    var findCyvovelTag = OpenQA.Selenium.By.XPath("//*[@cyvovel-element]");
                    list = FindBy(findCyvovelTag, webAutomationIntegrator, false);
                    webAutomationIntegrator.ExecuteJS(selector + ".removeAttribute(\"cyvovel-element\")");
                }
            }
            catch (Exception)
            {
            }
            return list;
        }

        /// <summary>
        /// Refreshes per-instruction state before any search. The rule for the instruction's id
        /// replaces ruleObject, which becomes null when the id is absent. FixInstruction then
        /// adjusts the instruction with that rule, and finally the rule-driven list preparation
        /// runs on the page. The rule has to be chosen first because both later steps read it.
        /// </summary>
        private async Task MakeSetupBeforeFindingElements(PlayableScriptWebInstruction instruction, IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token)
        {
            // Ensure each run uses the latest instruction-specific rules so no leftovers carry over.

            // An instruction recorded without a rule reads as the rule "" (no rule), as in ExecuteWebInstruction.
            rules.TryGetValue(instruction.RuleId ?? "", out ruleObject);
            // skipValidateClass keeps what RecordedInstructionRules.Apply reports for this
            // instruction.
            skipValidateClass = FixInstruction(instruction);

            await RuleDrivenPreparation.FilterListAsync(instruction, ruleObject, webAutomationIntegrator, token);

        }

        public void printSelectorsToLog(List<WebSelector> selectorsList)
        {
            foreach (var selector in selectorsList)
                printSelectorToLog(selector);
        }

        private void printSelectorToLog(WebSelector selector)
        {
        }

        /// <summary>
        /// Applies the recorded-instruction rules with the rule chosen in setup. Calling it before
        /// setup uses whatever rule the previous instruction left.
        /// </summary>
        public bool FixInstruction(PlayableScriptWebInstruction instruction)
        {
            return RecordedInstructionRules.Apply(instruction, ruleObject);
        }

        /// <summary>
        /// all select elements are seleniumElement wrappers (driver elements) but for this function purpose we convert to javascript
        /// element wrappers
        /// </summary>
        /// <param name="instruction"></param>
        /// <param name="seleniumElement"></param>
        /// <returns></returns>
        private IElementWrapper ConvertToSeleniumElementWrapper(PlayableScriptWebInstruction instruction, IWebElement seleniumElement)
        {
            // A null element gives a null wrapper.
            if (seleniumElement == null)
                return null;
            if (IsSelectOption(instruction))
            {
                // Autocomplete option lookups keep the option itself. Every other option
                // instruction is redirected to the nearest enclosing select, and keeps the option
                // if there is none.
                if (instruction.SubType.GetValueOrDefault() != PlayableScriptInstructionSubType.GetOptionValuesForAutoComplete)
                {
                    try
                    {
                        seleniumElement = seleniumElement.FindElement(By.XPath("./ancestor::select[1]"));
                        logger.Info(LogCyvovelContext.Player, "| Found select element");
                    }
                    catch
                    {
                        logger.Warn(LogCyvovelContext.Player, "| select element not found");
                    }
                }
            }

            return new SeleniumElementWrapper(seleniumElement);
        }

        /// <summary>
        /// True for any recorded XPath that contains the text option anywhere, whether as a tag
        /// name or inside another name or attribute value.
        /// </summary>
        public bool IsSelectOption(PlayableScriptWebInstruction instruction)
        {
            return !string.IsNullOrEmpty(instruction.DomElementXpath) && instruction.DomElementXpath.Contains("option");
        }

        /// <summary>
        /// Compares the recorded text with the element's visible text, textContent and value
        /// attribute through FoundElementRules.
        /// </summary>
        private bool ValidateByText(PlayableScriptWebInstruction instruction, IWebElement seleniumElement)
        {
            return FoundElementRules.TextMatchesRecorded(instruction,
                seleniumElement.Text,
                seleniumElement.GetAttribute("textContent"),
                seleniumElement.GetAttribute("value"));
        }

        /// <summary>
        /// Applies the three rewrites repeatedly until a pass changes nothing, then returns the
        /// result. A rewritten comparison matches none of the patterns, so the usual run is one
        /// changing pass followed by one stable pass. After ten changing passes, or on any
        /// exception, the untouched input is returned.
        /// </summary>
        public static string NormalizeTextComparison(string selector)
        {
            var finalSelector = selector;
            try
            {
                var okNormlize = false;
                var count = 0;
                while (!okNormlize && count <= 10)
                {
                    if (count == 10)
                        return selector;
                    // Each pass applies the rewrites in the order 1, 2, 3, so output from one
                    // rewrite is seen by the next within the same pass.
                    var afterNormalize = NormalizeTextComparison1(finalSelector);
                    afterNormalize = NormalizeTextComparison2(afterNormalize);
                    afterNormalize = NormalizeTextComparison3(afterNormalize);

                    if (afterNormalize == finalSelector)
                    {
                        okNormlize = true;
                    }
                    else
                    {
                        finalSelector = afterNormalize;
                        count++;
                    }
                }
            }
            catch (Exception)
            {
                return selector;
            }
            return finalSelector;
        }

        /// <summary>
        /// Builds the Selenium locator for a selector. XPath and BothRunsSameTime values go through
        /// NormalizeTextComparison first, and the listed kinds use the value unchanged. Any kind
        /// not listed, including JavaScript, throws ArgumentException, so JavaScript selectors must
        /// take the script path in FindByOneSelector.
        /// </summary>
        private By GetFindBy(WebSelector webSelector)
        {

            By findBy;
            // Only XPath selectors are normalized (the healed table-cell selectors, run with
            // BothRunsSameTime, hold XPaths too); the other kinds pass their value through unchanged.
            if (webSelector.MustBeRunWith == MustBeRunWith.XPath || webSelector.MustBeRunWith == MustBeRunWith.BothRunsSameTime)
            {
                var normalizeTextResult = NormalizeTextComparison(webSelector.Value);
                findBy = By.XPath(normalizeTextResult);
                return findBy;
            }
            switch (webSelector.MustBeRunWith)
            {
                case MustBeRunWith.CSS:
                    findBy = By.CssSelector(webSelector.Value);
                    break;
                case MustBeRunWith.ID:
                    findBy = By.Id(webSelector.Value);
                    break;
                case MustBeRunWith.Name:
                    findBy = By.Name(webSelector.Value);
                    break;
                case MustBeRunWith.TagName:
                    findBy = By.TagName(webSelector.Value);
                    break;
                case MustBeRunWith.ClassName:
                    findBy = By.ClassName(webSelector.Value);
                    break;
                case MustBeRunWith.LinkText:
                    findBy = By.LinkText(webSelector.Value);
                    break;
                case MustBeRunWith.PartialLinkText:
                    findBy = By.PartialLinkText(webSelector.Value);
                    break;
                default:
                    throw new ArgumentException($"MustBeRunWith: {webSelector.MustBeRunWith} is not defined.");
            }
            return findBy;
        }
    }
}
