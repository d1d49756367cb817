using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra.Data.Enums;
using PlayerLogic.Interfaces.WebPlayer;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer
{
    public partial class WebInstructionPlayer
    {
        /// <summary>
        /// Enters the instruction's documents and searches its element with the finder of the
        /// integrator. An element comes back as Found, or as ElementNotVisibleButFound when no
        /// locator found it displayed; otherwise the result is NotFound with the error message and
        /// code for the locator statuses. An exception during the search, other than a
        /// cancellation, becomes an Error result.
        /// </summary>
        /// <param name="isFirstIteration">
        /// TryPlayInstruction enters the recorded FrameList before the first iteration, and every
        /// failed iteration returns to the top document, so the frames are entered here again for
        /// any other call.
        /// </param>
        /// <param name="addedSelectorIdToSelect">When set, only the selector with this id is tried.</param>
        private async Task<FindElementResult> FindElement(PlayableScriptWebInstruction webInstruction,
            IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token, bool isFirstIteration = false,
            Guid? addedSelectorIdToSelect = null, bool onlyActualSelector = false, bool? takeFirstInCaseOfMultipleResults = false)
        {
            try
            {
                // The rule's focus and click targets are set on the instruction before the search,
                // so the finder prepares the page with them.
                SetFocusOnElementBeforeInstruction(webInstruction);
                SetClickOnElementBeforeInstruction(webInstruction);

                var embeddedDocumentsListRunStatuses = new Dictionary<Guid, bool>();
                if (webInstruction.EmbeddedDocumentsList is { Count: > 0 })
                {
                    // The frame and shadow-DOM path is resolved from the top document.
                    webAutomationIntegrator.SwitchToDefaultContent();
                    await webAutomationIntegrator.SwitchToShadowDomAndFrame(webInstruction.EmbeddedDocumentsList,
                        embeddedDocumentsListRunStatuses, webAutomationIntegrator);
                }
                else if (!isFirstIteration)
                {
                    await SwitchToFrame(webInstruction, webAutomationIntegrator, token);
                }

                var (locatorsRunResult, isMoreThanOneElementFound, isBypassedElement, mismatchColumns) =
                    await FinderFor(webAutomationIntegrator).Find(webInstruction, webAutomationIntegrator, token,
                        addedSelectorIdToSelect, onlyActualSelector, takeFirstInCaseOfMultipleResults);
                // The player's own (Selenium) finder sets that flag when its time ran out mid-search;
                // only an integrator's own finder sets it for an iframe workaround.
                var wasIframeWorkarroundUsed = isBypassedElement && webAutomationIntegrator.ElementFinder != null;

                // A finder that does not report the documents it entered gets the statuses of the
                // switch above.
                if (locatorsRunResult.EmbeddedDocumentsListRunStatuses.Count == 0)
                {
                    locatorsRunResult.EmbeddedDocumentsListRunStatuses = embeddedDocumentsListRunStatuses;
                }

                FindElementResult findElementResult;
                if (locatorsRunResult.SeleniumElement != null)
                {
                    // An element returned without any Found status was accepted while not
                    // displayed.
                    var status = locatorsRunResult.LocatorRunStatuses.Values.Contains(FindElementResultStatus.Found)
                        ? FindElementResultStatus.Found
                        : FindElementResultStatus.ElementNotVisibleButFound;
                    findElementResult = new FindElementResult(status, locatorsRunResult.SeleniumElement,
                        locatorsRunResult.LocatorRunStatuses, locatorsRunResult.ActualXpath,
                        locatorsRunResult.TextConditionStatuses, locatorsRunResult.EmbeddedDocumentsListRunStatuses,
                        mismatchColumns);
                }
                else
                {
                    // The mismatching table columns are named in the message, e.g. "Name, City".
                    var mismatchColumnsInTable = string.Join(", ",
                        mismatchColumns?.Values.SelectMany(columns => columns.Keys).Distinct() ?? Enumerable.Empty<string>());
                    var (errorMessage, errorCode) = webInstructionErrorHandler.GetElementNotFoundMessage(webInstruction,
                        isMoreThanOneElementFound, mismatchColumnsInTable, locatorsRunResult, wasIframeWorkarroundUsed,
                        ErrorCodes.ElementNotFound);
                    findElementResult = FindElementResult.BuildErrorResult(FindElementResultStatus.NotFound, errorMessage,
                        errorCode, locatorsRunResult.LocatorRunStatuses, locatorsRunResult.TextConditionStatuses,
                        locatorsRunResult.EmbeddedDocumentsListRunStatuses, mismatchColumns: mismatchColumns);
                }

                findElementResult.LocatorMessages = locatorsRunResult.LocatorMessages;
                findElementResult.wasIframeWorkarroundUsed = wasIframeWorkarroundUsed;
                return findElementResult;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                var errorMessage = webInstructionErrorHandler.GetUncaughtExceptionMessageDuringFind(webInstruction, exception);
                return FindElementResult.BuildErrorResult(FindElementResultStatus.Error, errorMessage,
                    ErrorCodes.ElementNotFoundError, new Dictionary<Guid, FindElementResultStatus>(),
                    new Dictionary<Guid, TextConditionStatus>(), new Dictionary<Guid, bool>());
            }
        }
    }
}
