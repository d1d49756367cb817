using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Input for TextToAutomateCommand; Text is the plain-language action to convert.
    /// </summary>
    public class TextToAutomateCommandParams : CommandParams
    {
        public string Text { get; set; } = string.Empty;

        public TextToAutomateCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }

        /// <summary>
        /// User's answer to a prior intervention (replaces <see cref="Text"/>).
        /// </summary>
        public string InterventionAnswer { get; set; }

        /// <summary>
        /// Password supplied for a login intervention; it is masked before the
        /// user action is sent to the LLM. See <c>SensitiveValueMasker</c>.
        /// </summary>
        public string InterventionPassword { get; set; }
    }
}
