/*
 * Parameter type that marks a CreateValueAiCommand call; it adds nothing to CommandParams, and the
 * factory builds it from an empty variable list.
 */
using TelraVan.Interfaces.Player;
using System.Collections.Generic;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    public class CreateValueAiCommandParams : CommandParams
    {
        public CreateValueAiCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }
    }
}
