/*
 * Holds the Expression text that EvaluateCommand returns as its actual value; it stays an empty
 * string until set.
 */
using System.Collections.Generic;
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    public class EvaluateCommandParams : CommandParams
    {
        public string Expression { get; set; } = string.Empty;

        public EvaluateCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables) {}
    }
}
