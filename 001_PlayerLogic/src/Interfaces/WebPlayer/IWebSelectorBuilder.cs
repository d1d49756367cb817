/*
 * Declares how web instructions become candidate WebSelector lists, either directly or through a
 * rule set that can be added to and reloaded. An AI-assisted pass reads page HTML and returns an
 * improved selector with healing info.
 */
using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;
using PlayerLogic.WebPlayer.WebSelectors;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using WebRecorder.Common.Context;

namespace PlayerLogic.Interfaces.WebPlayer;

public interface IWebSelectorBuilder
{
    List<WebSelector> BuildSelectors(PlayableScriptWebInstruction instruction, bool includeText = true);

    List<WebSelector> BuildSelectorsFromRule(PlayableScriptWebInstruction instruction, out bool addedWithText,
        MustBeRunWith mustBeRunWith = MustBeRunWith.PLAYER);

    Task<(WebSelector selector, IHealedWebSelectorInfo
    healInfo)> ImproveInstructionDisplayTextAndSelectorUsingAi(PlayableScriptWebInstruction instruction, string html, CancellationToken token);

    void AddRule(RuleObject rule);

    void ReloadRules();
}
