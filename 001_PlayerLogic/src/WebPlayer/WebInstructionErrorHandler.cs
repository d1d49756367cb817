/*
 * Builds the user-facing message and error code for a web instruction whose element lookup failed,
 * and logs it together with the instruction's display text and index. GetElementNotFoundMessage
 * picks one status from the locator run results, checks whether every iframe or Shadow DOM was
 * reached using IsFrameOrShadowDomFound, and turns the status into text with
 * ConvertLocatorStatusToErrorMessage. A message recorded by a single locator can replace that
 * text. The two uncaught-exception methods log the exception and pass on a
 * UserDisplayedException's own message, or else a general message. Apart from the logger, the
 * class holds no state.
 */
using Cyvovel.Gui.Common.Localization;
using Cyvovel.Infra.Api;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.WebSelectors;
using NLog;

namespace PlayerLogic.WebPlayer
{
    public class WebInstructionErrorHandler
    {
        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The returned error code stays equal to currentErrorCode unless the iframe branch below
        /// replaces it with ClosedIframe.
        /// </summary>
        public (string ErrorMessage, ErrorCodes ErrorCode) GetElementNotFoundMessage(PlayableScriptWebInstruction instruction, 
            bool isMoreThanOneElementFound, string mismatchColumnsInTable, LocatorsRunResult locatorsRunResult, bool wasIframeWorkarroundUsed, ErrorCodes currentErrorCode)
        {
            // Error handling
            var errorCode = currentErrorCode;
            var errorMessage = "";
            List<FindElementResultStatus> statusesByPriority;

            // Table instructions rank statuses with a table-specific list, and other instructions
            // use the shorter element list. Only the order of each list matters, because the
            // earliest status found wins.
            if (instruction.TableData != null)
            {
                statusesByPriority = new()
                {
                    FindElementResultStatus.InvalidLocator,
                    FindElementResultStatus.TablelocatorSearchedWordNotFound,
                    FindElementResultStatus.TablelocatorTargetCellIsNotClickable,
                    FindElementResultStatus.TableLocatorCellValueMismatch,
                    FindElementResultStatus.TablelocatorTargetLocatorNotFound,
                    FindElementResultStatus.TablelocatorRowNotFound,
                    FindElementResultStatus.TablelocatorSearchedRowNotFound,
                    FindElementResultStatus.TableLocatorCellDoesNotContainTheElementToClick,
                    FindElementResultStatus.TableLocatorCellDoesNotContainInput,
                    FindElementResultStatus.MoreThanOneElementFound,
                    FindElementResultStatus.ElementNotFound,
                    FindElementResultStatus.AllLocatorsDisabled
                };
            }
            else
            {
                statusesByPriority = new()
                {
                    FindElementResultStatus.InvalidLocator,
                    FindElementResultStatus.ElementFoundButNotClickable,
                    FindElementResultStatus.ElementFoundButValueIsDifferentThanExpected,
                    FindElementResultStatus.MoreThanOneElementFound,
                    FindElementResultStatus.ElementNotFound,
                    FindElementResultStatus.AllLocatorsDisabled
                };
            }

            // The status chosen is the first one in list order that any locator reported. For
            // example, if the locators reported ElementNotFound and MoreThanOneElementFound,
            // MoreThanOneElementFound is chosen because it comes earlier in the list.
            var statusToConvertToErrorMessage = statusesByPriority.FirstOrDefault(status => locatorsRunResult.LocatorRunStatuses.Values.Any(s => s == status));

            var ifFrameOrShadowDomFound = IsFrameOrShadowDomFound(locatorsRunResult.EmbeddedDocumentsListRunStatuses);
            // The ClosedIframe path runs when any embedded document was not reached. It also runs
            // when all of them were reached, or none were recorded, but the iframe workaround was
            // used.
            if (!ifFrameOrShadowDomFound || (ifFrameOrShadowDomFound & wasIframeWorkarroundUsed))
            {
                errorCode = ErrorCodes.ClosedIframe;
                errorMessage = "Could not switch into the iframe or Shadow DOM — the frame was not found on the page.";
            }
            else
            {
                // FindRowNumber falls back to 0, which gives the row-not-found text without a row
                // number.
                errorMessage = ConvertLocatorStatusToErrorMessage(statusToConvertToErrorMessage, mismatchColumnsInTable, instruction.TableData?.FindRowNumber ?? 0);
                var statusesOtherThanAllLocatorsDisabled = locatorsRunResult.LocatorRunStatuses.Where(s => s.Value != FindElementResultStatus.AllLocatorsDisabled).ToList();
                // The override applies when exactly one locator finished with a status other than
                // AllLocatorsDisabled and that locator recorded a message. For example, with three
                // locators where two are disabled and one has a message, that locator's message
                // replaces the mapped text.
                if (statusesOtherThanAllLocatorsDisabled.Count == 1 && locatorsRunResult.LocatorMessages.ContainsKey(statusesOtherThanAllLocatorsDisabled.First().Key))
                {
                    errorMessage = locatorsRunResult.LocatorMessages[statusesOtherThanAllLocatorsDisabled.First().Key];
                } 
            }

            if (instruction.TableData != null)
            {
                // Every case-sensitive "Element" in the message is replaced, including in an
                // override message. For example, "Element not found" becomes "Table not found".
                errorMessage = errorMessage.Replace(@"Element", @"Table");
            }

            logger.Error(LogCyvovelContext.DefaultGui, $"{errorMessage}, Evidence: {instruction.DisplayText}, action order in step: {instruction.InstructionIndex}");

            return (errorMessage, errorCode);
        }
        /// <summary>
        /// mismatchColumnsInTable is used only for TableLocatorCellValueMismatch, and rowNumber
        /// only for TablelocatorRowNotFound. A null status, or one with no case here, falls through
        /// to the final generic text.
        /// </summary>
        public string ConvertLocatorStatusToErrorMessage(FindElementResultStatus? status, string mismatchColumnsInTable = "", int rowNumber = 0)
        {
            if (status.HasValue)
            {
                switch (status)
                {
                    case FindElementResultStatus.InvalidLocator:
                        return @"Invalid locator";
                    case FindElementResultStatus.AlreadyInDesiredState:
                        return @"Element is already in the desired state";
                    case FindElementResultStatus.ElementFoundButNotClickable:
                        return @"Element found but not clickable";
                    case FindElementResultStatus.ElementFoundButValueIsDifferentThanExpected:
                        return @"Element found with unexpected text";
                    case FindElementResultStatus.TablelocatorTargetCellIsNotClickable:
                        return @"Table found but cell not found";
                    case FindElementResultStatus.TablelocatorSearchedWordNotFound:
                        return @"Table found but value does not exist";
                    case FindElementResultStatus.TablelocatorSearchedRowNotFound:
                        return @"Table found but no row matched the search criteria";
                    case FindElementResultStatus.TablelocatorRowNotFound:
                        // Only a positive row number is put into the text. For example, 4 gives
                        // "Table found but row number 4 does not exist".
                        return rowNumber > 0 ? $"Table found but row number {rowNumber} does not exist" : @"Table found but the requested row does not exist";
                    case FindElementResultStatus.TablelocatorTargetLocatorNotFound:
                        return @"Table found, row found but cell not found";
                    case FindElementResultStatus.TableLocatorCellDoesNotContainTheElementToClick:
                        return @"Table Found, Row found, but the cell does not contain the element to click";
                    case FindElementResultStatus.TableLocatorCellDoesNotContainInput:
                        return @"Table Found, Row found, but the cell does not contain an input";
                    case FindElementResultStatus.MoreThanOneElementFound:
                        return @"Multiple elements found";
                    case FindElementResultStatus.ElementNotFound:
                        return @"Element not found";
                    case FindElementResultStatus.AllLocatorsDisabled:
                        return @"All locators are disabled";
                    case FindElementResultStatus.TableLocatorCellValueMismatch:
                        // For example, the column "Price" gives "Value mismatch detected in the
                        // 'Price' column".
                        return @"Value mismatch detected in the '" + mismatchColumnsInTable + @"' column";
                }
            }
            return @"Element could not be found";
        }

        /// <summary>
        /// The method returns true for a null or empty dictionary, so a lookup with no embedded
        /// documents counts as found. A single false entry makes the result false.
        /// </summary>
        public static bool IsFrameOrShadowDomFound(IDictionary<Guid, bool> iframeAndShadowDomStatus)
        {
            if (iframeAndShadowDomStatus == null || iframeAndShadowDomStatus.Count == 0)
                return true;
            foreach (var found in iframeAndShadowDomStatus.Values)
            {
                if (!found)
                    return false;
            }
            return true;
        }

        public string GetUncaughtExceptionMessageDuringPlay(PlayableScriptWebInstruction instruction, Exception e)
        {
            // Both the instruction index and the parent step index are logged. The step index is
            // left empty when the instruction has no parent step.
            logger.Error(e, LogCyvovelContext.DefaultGui, $"Uncaught Web Player exception occured during play in instruction {instruction.Index} on step {instruction.ParentStep?.Index}");

            // Only a UserDisplayedException has its message shown to the user. Any other exception
            // gets the general message, and its details stay only in the log.
            return e is UserDisplayedException userDisplayedException ? userDisplayedException.Message : GetGeneralErrorMessage(instruction);
        }

        /// <summary>
        /// This method matches the play handler except that its log text says the exception
        /// happened during find.
        /// </summary>
        public string GetUncaughtExceptionMessageDuringFind(PlayableScriptWebInstruction instruction, Exception e)
        {
            logger.Error(e, LogCyvovelContext.DefaultGui, $"Uncaught Web Player exception occured during find in instruction {instruction.Index} on step {instruction.ParentStep?.Index}");

            return e is UserDisplayedException userDisplayedException ? userDisplayedException.Message : GetGeneralErrorMessage(instruction);
        }

        private string GetGeneralErrorMessage(PlayableScriptWebInstruction instruction)
        {
            // A hidden instruction gets an empty string, so no general error text is shown for it.
            return instruction.IsHidden ? string.Empty : CyvovelStrings.WebPlayerGeneralErrorMessage;
        }
    }
}
