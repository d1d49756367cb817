/*
 * Carries a boolean expression value alongside the shared command parameters.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{

    public class ValidateExpressionAiCommandParams : CommandParams
    {
        public ValidateExpressionAiCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }

        public bool Expression { get; set; }
    }
}
