using TelraVan.Player.PlayableScript;
using TelraVan.Player.ScriptRunResult;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PlayerLogic.WebPlayer.WebSelectors;
using WebRecorder.Common.Context;

namespace PlayerLogic.Interfaces.WebPlayer
{
    /// <summary>
	/// Locates web elements based according to running instruction elementId
	/// </summary>
	public interface IElementFinder
    {
        /// <summary>
        /// Finds a web element according to the elementId in instruction
        /// </summary>
        /// <param name="instruction">The instruction to find the web element for</param>
        /// <returns>Web element located, element not found if no element is found</returns>
        Task<(LocatorsRunResult ElementFinderResult, bool IsFriendlyElement, bool IsBypassedElement,
            Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatches)> Find(
            PlayableScriptWebInstruction instruction,
            IWebAutomationIntegrator webAutomationIntegrator, CancellationToken token,
            Guid? specificSelectorId = null, bool? onlyOneChance = false,
            bool? takeFirstInCaseOfMultipleResults = false);

        /// <summary>
        /// Tries a single selector, as opposed to Find, which searches every locator of the
        /// instruction.
        /// </summary>
        Task<LocatorRunResult> FindByLocator(PlayableScriptWebInstruction instruction,
            IWebAutomationIntegrator webAutomationIntegrator, WebSelector webSelector, CancellationToken token);

        LocatorRunResult FindByAttribute(IWebAutomationIntegrator webAutomationIntegrator, string attributeName,
            string attributeValue);

        /// <summary>
        /// Takes a raw locator string instead of a stored WebSelector.
        /// </summary>
        Task<LocatorRunResult> FindByLocator(IWebAutomationIntegrator webAutomationIntegrator, string locator,
            PlayableScriptWebInstruction instruction, CancellationToken token);

        /// <summary>
        /// Rules must be set before the finder is used for rule-based elements.
        /// </summary>
        void SetRules(Dictionary<string, RuleObject> rules);

        List<IElementWrapper> FindByXPath(string xpath, IWebAutomationIntegrator webAutomationIntegrator);
        List<IElementWrapper> GetElementsByJavaScript(string selector, IWebAutomationIntegrator webAutomationIntegrator);
    }
}
