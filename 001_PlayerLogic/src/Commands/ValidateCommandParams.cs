/*
 * Carries the boolean that ValidateCommand reports as a pass or as evaluated-as-false.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{

    public class ValidateCommandParams : CommandParams
    {
        public ValidateCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }

        public bool Expression { get; set; }
    }
}
