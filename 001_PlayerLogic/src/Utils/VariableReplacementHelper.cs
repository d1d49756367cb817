using System.Collections.Generic;
using System.Linq;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Utils
{
    public static class VariableReplacementHelper
    {
        /// <summary>
        /// Replaces each {name} placeholder in every text by the value of the variable of that name.
        /// The results come back in the order of the texts; a null text stays null.
        /// </summary>
        public static string[] ReplaceVariablesInStrings(List<PlayableScriptVariable> variables, params string[] texts)
        {
            return texts
                .Select(text => variables.Aggregate(text, (current, variable) => current?.Replace("{" + variable.Name + "}", variable.Value)))
                .ToArray();
        }
    }
}
