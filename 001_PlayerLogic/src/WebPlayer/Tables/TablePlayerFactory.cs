/*
 * Chooses the table player for one web instruction. The table type "adaptfiltersapmtable",
 * compared case-insensitively, gets an AdaptFiltersSapMTablePlayer. Any other value, including
 * null table data or a null type, gets a ListsAndTablesPlayer that also receives the instruction
 * manager, the rules and the rule id.
 */
using Cyvovel.Infra.Interfaces;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;
using WebRecorder.Common.Context;

namespace PlayerLogic.WebPlayer.Tables
{
    public class TablePlayerFactory
    {
        public static TablePlayer Create(TableData? ruleObjectTableData, ITableEngine engine, IInstructionExecuteManager instructionExecuteManager, PlayableScriptWebInstruction instruction, Dictionary<string, RuleObject> rules, string ruleId)
        {
            if (ruleObjectTableData?.TableType?.ToLowerInvariant() == "adaptfiltersapmtable")
            {
                return new AdaptFiltersSapMTablePlayer(engine, instruction);
            }
            return new ListsAndTablesPlayer(engine, instruction, ruleObjectTableData, instructionExecuteManager, rules, ruleId);
        }
    }
}
