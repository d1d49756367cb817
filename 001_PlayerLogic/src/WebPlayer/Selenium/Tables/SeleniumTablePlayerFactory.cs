using Cyvovel.Infra.Interfaces;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.Tables;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.Selenium.Tables
{
    /// <summary>
    /// Picks the table player for the table data (see <see cref="TablePlayerFactory"/>) and runs it
    /// on the Selenium integrator.
    /// </summary>
    internal static class SeleniumTablePlayerFactory
    {
        public static SeleniumTablePlayer Create(TableData ruleObjectTableData, IWebAutomationIntegrator webAutomationIntegrator, IInstructionExecuteManager instructionExecuteManager, PlayableScriptWebInstruction instruction, Dictionary<string, RuleObject> rules, string ruleId)
        {
            var engine = new SeleniumTableEngine(webAutomationIntegrator);
            return new SeleniumTablePlayer(TablePlayerFactory.Create(ruleObjectTableData, engine, instructionExecuteManager, instruction, rules, ruleId));
        }
    }
}
