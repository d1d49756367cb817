/*
 * Carries the three texts EnvironmentVariableCommand reads: the variable Name, the Value to write
 * or the script variable that receives a read, and the action Type; each starts as an empty
 * string.
 */
using System;
using System.Collections.Generic;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    public class EnvironmentVariableCommandParams : CommandParams
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;

        public EnvironmentVariableCommandParams(IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables) {}
    }
}
