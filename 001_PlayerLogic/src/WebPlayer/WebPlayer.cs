/*
 * Implements the web player interface by passing each call to an injected WebInstructionPlayer,
 * which does the actual playback, highlighting and frame navigation. Construction loads the rules
 * dictionary and gives it to that player, so the rules are in place before any instruction is
 * played. Only single-locator highlighting runs its own sequence: enter the instruction's shadow
 * DOM and frame, highlight, attach the navigation statuses to the result, then return to the
 * parent context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Rules.Reader;
using TelraVan.WebRecorder.Model;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.WebSelectors;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer
{
    public class WebPlayer : IWebPlayer
    {
        private readonly WebInstructionPlayer webInstructionPlayer;

        public WebPlayer(WebInstructionPlayer webInstructionPlayer)
        {
            this.webInstructionPlayer=webInstructionPlayer;

            // Rules are read once per WebPlayer construction rather than on every
            // ExecuteInstruction call.
            IRulesReader rulesReader = new RulesReader();
            var ruleObjectsByIndex = rulesReader.GetRulesDictionary();
            webInstructionPlayer.SetRules(ruleObjectsByIndex);
        }
        public async Task<WebInstructionPlayerResult> ExecuteInstruction(PlayableScriptWebInstruction webInstruction,
            InstructionConfiguration instructionConfiguration,
            CancellationToken token
            ,System.Collections.Generic.List<ParameterDetails> parameters = null
            )
        {
            return await webInstructionPlayer.PlayInstruction(webInstruction, instructionConfiguration, token, parameters);
        }

        public async Task<HighlightElementByLocatorRunResult> HighlightElementsByLocator(PlayableScriptWebInstruction webInstruction, WebSelector selector, CancellationToken token)
        {
            // Switching first puts the player inside the element's embedded document, so the
            // locator is evaluated against that frame or shadow root rather than the top page.
            var domListRunStatuses = await webInstructionPlayer.SwitchToShadowDomAndFrame(webInstruction, token);
            
            var result = await webInstructionPlayer.HighlightElementsByLocator(webInstruction, selector, isUiHighlightMode: true, token: token);
            // Attaching the switch statuses lets the caller see how navigation into each embedded
            // document went, next to the highlight outcome.
            result.EmbeddedDocumentsListRunStatuses = domListRunStatuses;

            // Restore frame context to parent after highlighting completes
            await webInstructionPlayer.ResetShadowDomAndFrame(webInstruction, token);
            
            return result;
        }

        public async Task<HighlightElementByLocatorRunResult> HighlightElementsByLocators(PlayableScriptWebInstruction webInstruction, CancellationToken token)
        {
            return await webInstructionPlayer.HighlightElementsByLocators(webInstruction, token);
        }

        public async Task ClearHighlights(PlayableScriptWebInstruction webInstruction, CancellationToken token)
        {
            await webInstructionPlayer.ClearHighlights(webInstruction, token);
        }

        public async Task<ElementLocationData> CaptureElementLocation(PlayableScriptWebInstruction webInstruction, CancellationToken token)
        {
            return await webInstructionPlayer.CaptureElementLocation(webInstruction, token);
        }

        public void Stop(bool isImmidiate = false)
        {
            webInstructionPlayer.Stop(isImmidiate);
        }
        /// <summary>
        /// Always returns null, so no state information is exposed.
        /// </summary>
        public object GetStateInfo()
        {
            return null;
        }
    }
}
