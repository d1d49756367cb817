/*
 * Carries the whole number of seconds WaitCommand waits when no instruction timeout applies.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    public class WaitCommandParams : CommandParams
    {
        public WaitCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }

        public int Seconds { get; set; }
    }
}
