using Cyvovel.Infra.Interfaces;
using CyvovelAI.Interfaces;
using TelraVan.Interfaces;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Base of the commands that ask the AI service about the instruction's Query variable.
    /// </summary>
    public abstract class AiBaseCommand : BaseCommand
    {
        protected readonly IAiPromptService _aiPromptService;
        protected readonly ISystemSettings _systemSettings;

        private readonly PlayableScriptCommandInstruction _instruction;
        private readonly IInstructionVariableHelper _instructionVariableHelper;
        private readonly IVariablesStringFormatter _variablesStringFormatter;

        protected AiBaseCommand(
            PlayableScriptCommandInstruction instruction,
            IAiService aiService,
            IAiPromptService aiPromptService,
            IInstructionVariableHelper instructionVariableHelper,
            IVariablesStringFormatter variablesStringFormatter)
        {
            _instruction = instruction;
            _aiPromptService = aiPromptService;
            _instructionVariableHelper = instructionVariableHelper;
            _variablesStringFormatter = variablesStringFormatter;
            _systemSettings = instruction.Settings;
        }

        /// <summary>
        /// The instruction's Query variable with the "{Name}" placeholders of its variables
        /// replaced by their final values. Read when the command runs, so values set by earlier
        /// steps are used.
        /// </summary>
        protected string Query => _variablesStringFormatter.FormatWithFinalValue(
            _instructionVariableHelper.GetVariableValue(_instruction, "Query"),
            _instruction.Variables);
    }
}
