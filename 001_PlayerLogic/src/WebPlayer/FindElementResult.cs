/*
 * Carries the outcome of locating one element during web playback. A result holds a status and
 * either the element and XPath that matched, or an error message and code. It also holds
 * per-locator, text-condition and embedded-document run statuses keyed by Guid. The first
 * constructor builds a found result, and the other two build failure results with or without an
 * element. BuildErrorResult chooses between the failure constructors by whether an element was
 * supplied. All properties have setters, so callers can adjust a result after it is built.
 */
using Cyvovel.Infra.Data.Enums;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer
{
    internal class FindElementResult
    {
        public FindElementResultStatus Status { get; set; }
        public IElementWrapper ElementFound { get; set; }
        public string ErrorMessage { get; set; }
        public ErrorCodes ErrorCode { get; set; }
        public string ActualXpath { get; set; }
        /// <summary>
        /// Every constructor overwrites this with its argument, so the empty dictionary from the
        /// initializer never survives construction, and a null argument leaves the property null.
        /// The same holds for TextConditionStatuses and EmbeddedDocumentsListRunStatuses.
        /// </summary>
        public IDictionary<Guid, FindElementResultStatus> LocatorRunStatuses { get; set; } = new Dictionary<Guid, FindElementResultStatus>();
        public IDictionary<Guid, TextConditionStatus> TextConditionStatuses { get; set; } = new Dictionary<Guid, TextConditionStatus>();
        public IDictionary<Guid, bool> EmbeddedDocumentsListRunStatuses { get; set; } = new Dictionary<Guid, bool>();
        /// <summary>
        /// No constructor assigns this, so it starts as an empty dictionary and is filled only
        /// through the setter or by adding entries.
        /// </summary>
        public IDictionary<Guid, string> LocatorMessages { get; set; } = new Dictionary<Guid, string>();
        /// <summary>
        /// Has no initializer, so it is null unless a constructor receives a non-null map or a
        /// caller sets it.
        /// </summary>
        public Dictionary<string, Dictionary<string, ColumnMismatchInfo>> MismatchColumns { get; set; }
        /// <summary>
        /// Only the found-result constructor sets this, and both failure constructors leave it
        /// false.
        /// </summary>
        public bool RuleUpdated { get; set; }
        /// <summary>
        /// Each constructor sets this to false, so it becomes true only when a caller sets it after
        /// construction.
        /// </summary>
        public bool wasIframeWorkarroundUsed { get; set; }


        /// <summary>
        /// Found result: ErrorMessage stays null and ErrorCode keeps its enum default. The optional
        /// maps default to null here, not to empty dictionaries.
        /// </summary>
        public FindElementResult(
            FindElementResultStatus status,
            IElementWrapper elementFound,
            IDictionary<Guid,
                FindElementResultStatus> locatorRunStatuses,
            string actualXpath,
            IDictionary<Guid, TextConditionStatus> textConditionStatuses = null,
            IDictionary<Guid, bool> embeddedDocumentsListRunStatuses = null,
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatchColumns = null,
            bool ruleUpdated = false)
        {
            Status = status;
            ElementFound = elementFound;
            LocatorRunStatuses = locatorRunStatuses;
            ActualXpath = actualXpath;
            TextConditionStatuses = textConditionStatuses;
            EmbeddedDocumentsListRunStatuses = embeddedDocumentsListRunStatuses;
            MismatchColumns = mismatchColumns;
            RuleUpdated = ruleUpdated;
            wasIframeWorkarroundUsed = false;
        }

        // FAILURE RESULT (without ElementFound and ActualXpath)
        public FindElementResult(
            FindElementResultStatus status,
            string errorMessage,
            ErrorCodes errorCode,
            IDictionary<Guid, FindElementResultStatus> locatorRunStatuses,
            IDictionary<Guid, TextConditionStatus> textConditionStatuses,
            IDictionary<Guid, bool> embeddedDocumentsListRunStatuses,
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatchColumns = null)
        {
            Status = status;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
            LocatorRunStatuses = locatorRunStatuses;
            TextConditionStatuses = textConditionStatuses;
            EmbeddedDocumentsListRunStatuses = embeddedDocumentsListRunStatuses;
            MismatchColumns = mismatchColumns;
            wasIframeWorkarroundUsed = false;
        }

        // FAILURE RESULT (with ElementFound and without ActualXpath)
        public FindElementResult(
            FindElementResultStatus status,
            string errorMessage,
            IElementWrapper element,
            ErrorCodes errorCode,
            IDictionary<Guid, FindElementResultStatus> locatorRunStatuses,
            IDictionary<Guid, TextConditionStatus> textConditionStatuses,
            IDictionary<Guid, bool> embeddedDocumentsListRunStatuses,
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatchColumns = null)
        {
            Status = status;
            ElementFound = element;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
            LocatorRunStatuses = locatorRunStatuses;
            TextConditionStatuses = textConditionStatuses;
            EmbeddedDocumentsListRunStatuses = embeddedDocumentsListRunStatuses;
            MismatchColumns = mismatchColumns;
            wasIframeWorkarroundUsed = false;
        }

        /// <summary>
        /// Factory for failure results. When element is null it uses the constructor that leaves
        /// ElementFound unset; otherwise it uses the one that stores the element. In both cases
        /// ActualXpath stays null and RuleUpdated stays false.
        /// </summary>
        public static FindElementResult BuildErrorResult(FindElementResultStatus status,
            string errorMessage,
            ErrorCodes errorCode,
            IDictionary<Guid, FindElementResultStatus> locatorRunStatuses,
            IDictionary<Guid, TextConditionStatus> textConditionStatuses,
            IDictionary<Guid, bool> embeddedDocumentsListRunStatuses,
            IElementWrapper element = null,
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> mismatchColumns = null)
        {
            if (element == null)
                return new FindElementResult(status, errorMessage, errorCode, locatorRunStatuses, textConditionStatuses,
                    embeddedDocumentsListRunStatuses, mismatchColumns);
            return new FindElementResult(status, errorMessage, element, errorCode, locatorRunStatuses,
                textConditionStatuses, embeddedDocumentsListRunStatuses, mismatchColumns);
        }
    }
}
