/*
 * Turns a script's command instruction into a runnable command and runs it. ExecuteCommand reads
 * the instruction's command type, builds a new command object and its matching parameter object
 * for that type, and passes both to a private overload. The overload attaches the instruction
 * context, awaits the command and then takes its screenshot. The injected services are kept only
 * to be handed to the commands that use them, such as the AI, SAP, Excel, HTTP and
 * Playwright-backed ones. A type that cannot be read and a type with no case in the switch both
 * end in the same "no command found" error result; only the unreadable case is logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Cyvovel.Gui.Common.Localization;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.Http;
using CyvovelAI.Interfaces;
using TelraVan.Interfaces;
using TelraVan.Interfaces.Player;
using TelraVan.Player;
using TelraVan.Player.Commands;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.Sap;
using PlayerLogic.Interfaces.WebPlayer;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Interfaces;
using PlayerLogic.WebPlayer.Playwright;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Keeps no per-call state: every ExecuteCommand call creates new command and parameter
    /// objects, so the injected services are the only things shared between runs.
    /// </summary>
    public class CommandsFactory : ICommandsFactory
    {
        /// <summary>
        /// The services below are stored unchanged by the constructor and are only read while
        /// building a command that needs one of them.
        /// </summary>
        private readonly IHttpClientWrapper _httpClientWrapper;
        private readonly IAiService _aiService;
        private readonly IAiPromptService _aiPromptService;
        private readonly IInstructionVariableHelper _instructionVariableHelper;
        private readonly ISapGuiApplication _sapGuiApplication;
        private readonly ISapRecorderLogic _sapRecorderLogic;
        private readonly IInstructionExecuteManager _instructionExecuteManager;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IVariablesStringFormatter _variablesStringFormatter;
        private readonly IPlaywrightHelper _playwrightHelper;

        /// <summary>
        /// One static empty list used by the two AI value commands in place of the instruction's
        /// variables, because those commands receive the whole instruction through their
        /// constructor; since every call shares this instance, it must stay empty.
        /// </summary>
        private static readonly List<PlayableScriptVariable> EmptyVariables = new();

        /// <summary>
        /// Used only by BuildErrorResult, and only when reading the command type threw.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores each injected service as given, with no null checks.
        /// </summary>
        public CommandsFactory(
            IHttpClientWrapper httpClientWrapper,
            IAiService aiService,
            IAiPromptService aiPromptService,
            IInstructionVariableHelper instructionVariableHelper,
            ISapGuiApplication sapGuiApplication,
            ISapRecorderLogic sapRecorderLogic,
            IInstructionExecuteManager instructionExecuteManager,
            IServiceScopeFactory scopeFactory,
            IVariablesStringFormatter variablesStringFormatter,
            IPlaywrightHelper playwrightHelper)
        {
            _httpClientWrapper = httpClientWrapper;
            _aiService = aiService;
            _aiPromptService = aiPromptService;
            _instructionVariableHelper = instructionVariableHelper;
            _sapGuiApplication = sapGuiApplication;
            _sapRecorderLogic = sapRecorderLogic;
            _instructionExecuteManager = instructionExecuteManager;
            _scopeFactory = scopeFactory;
            _variablesStringFormatter = variablesStringFormatter;
            _playwrightHelper = playwrightHelper;
        }

        /// <summary>
        /// Executes a command instruction by resolving the appropriate command type
        /// and delegating execution to the matching command.
        /// Returns an error result if the command type cannot be resolved
        /// or no matching command exists.
        /// </summary>
        public async Task<InstructionExecutePluginResult> ExecuteCommand(
            IPlayParameters playParameters,
            PlayableScriptCommandInstruction instruction,
            InstructionConfiguration instructionCfg,
            CancellationToken token)
        {
            // Both stay null for any enum value that has no case in the switch below, and the
            // private overload turns that into the command-not-found error.
            BaseCommand command = null;
            CommandParams commandParams = null;

            CommandTypes commandType;
            // Reading CommandTypeAsEnum may throw; any exception is caught and becomes a logged
            // command-not-found error result rather than propagating to the caller.
            try
            {
                commandType = instruction.CommandTypeAsEnum;
            }
            catch (Exception ex)
            {
                return BuildErrorResult(instruction, ex);
            }

            // Each case pairs a new command with the parameter class of the same family, built
            // from the play parameters and usually from the instruction's own variables; commands
            // such as EvaluateCommand check that pairing again with a type test and return an
            // invalid-parameters error on a mismatch.
            switch (commandType)
            {

                case CommandTypes.WaitCommand:
                    // The wait command is the only one given the instruction execute manager,
                    // together with the instruction's Uid.
                    command = new WaitCommand(instruction.Uid, _instructionExecuteManager);
                    commandParams = new WaitCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.SoundCommand:
                    command = new SoundCommand();
                    commandParams = new SoundCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.OpenUrlCommand:
                    command = new OpenUrlCommand();
                    commandParams = new OpenUrlCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.OpenEmailCommand:
                    command = new OpenEmailCommand();
                    commandParams = new OpenEmailCommandParams(playParameters, instruction.Variables);
                    break;

                // The message box and the confirm dialog share PopupCommand; only the Type set on
                // the parameters tells them apart.
                case CommandTypes.ShowMessageCommand:
                    command = new PopupCommand();
                    commandParams = new PopupCommandParams(playParameters, instruction.Variables)
                    {
                        Type = PopupType.MessageBox
                    };
                    break;

                case CommandTypes.ShowConfirmDialogCommand:
                    command = new PopupCommand();
                    commandParams = new PopupCommandParams(playParameters, instruction.Variables)
                    {
                        Type = PopupType.ConfirmDialog
                    };
                    break;

                case CommandTypes.RunScriptCommand:
                    command = new RunScriptCommand();
                    commandParams = new RunScriptCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.SkipInstructionCommand:
                    command = new SkipNextInstructionCommand();
                    commandParams = new SkipNextInstructionParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.ValidateCommand:
                    command = new ValidateCommand();
                    commandParams = new ValidateCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.EvaluateCommand:
                    command = new EvaluateCommand();
                    commandParams = new EvaluateCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.EnvironmentVariableCommand:
                    command = new EnvironmentVariableCommand();
                    commandParams = new EnvironmentVariableCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.CheckFileExistsCommand:
                    command = new CheckFileExistsCommand();
                    commandParams = new CheckFileExistsCommandParams(playParameters, instruction.Variables);
                    break;

                // The two AI value commands take the whole instruction and the AI services in
                // their constructor, so their parameters are built from EmptyVariables rather than
                // from instruction.Variables.
                case CommandTypes.CreateAIValueCommand:
                    command = new CreateValueAiCommand(
                        instruction,
                        _aiService,
                        _aiPromptService,
                        _instructionVariableHelper,
                        _variablesStringFormatter);
                    commandParams = new CreateValueAiCommandParams(playParameters, EmptyVariables);
                    break;

                case CommandTypes.ValidateExpressionAICommand:
                    command = new ValidateExpressionAiCommand(
                        instruction,
                        _aiService,
                        _aiPromptService,
                        _instructionVariableHelper,
                        _variablesStringFormatter);
                    commandParams = new ValidateExpressionAiCommandParams(playParameters, EmptyVariables);
                    break;

                case CommandTypes.ChooseFileToOpenVariableCommand:
                    command = new ChooseFileToOpenCommand();
                    commandParams = new ChooseFileToOpenCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.ChooseFileToSaveAsVariableCommand:
                    // Passes the RunningPlaywrightBrowserAsync method itself, not its result, so
                    // the browser lookup runs only if and when the command invokes the delegate.
                    command = new ChooseFileToSaveCommand(RunningPlaywrightBrowserAsync);
                    commandParams = new ChooseFileToSaveCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.ApiCallCommand:
                    command = new ApiCallCommand(
                        _httpClientWrapper,
                        instruction.Uid,
                        instruction.CyvovelVariables);
                    commandParams = new ApiCallCommandParams(playParameters, instruction.Variables);
                    break;

                // The command receives the instruction's own CyvovelVariables dictionary and, when
                // it is non-empty, writes the generated code into that same object.
                case CommandTypes.MfaCodeQrCommand:
                    command = new MfaCodeQrCommand(instruction.CyvovelVariables);
                    commandParams = new MfaCodeQrCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.CloseSapSessionCommand:
                    command = new CloseSapSessionCommand(
                        _sapGuiApplication,
                        _sapRecorderLogic);
                    commandParams = new CloseSapSessionCommandParams(playParameters, instruction.Variables);
                    break;

                // The file-based AI commands get the instruction and only the prompt service, but
                // unlike the two AI value commands their parameters still receive
                // instruction.Variables.
                case CommandTypes.CaptureValueFromFileAICommand:
                    command = new CaptureValueFromFileAiCommand(
                        instruction,
                        _aiPromptService);
                    commandParams = new CaptureValueFromFileAiCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.ValidateValueFromFileAICommand:
                    command = new ValidateValueFromFileAiCommand(
                        instruction,
                        _aiPromptService);
                    commandParams = new ValidateValueFromFileAiCommandParams(playParameters, instruction.Variables);
                    break;

                // The five Windows application commands take no constructor arguments; everything
                // they use arrives through their parameter objects.
                case CommandTypes.WindowsApplicationEnterTextCommand:
                    command = new WindowsApplicationEnterTextCommand();
                    commandParams = new WindowsApplicationEnterTextCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.WindowsApplicationClickElementCommand:
                    command = new WindowsApplicationClickElementCommand();
                    commandParams = new WindowsApplicationClickElementCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.WindowsApplicationSendKeysCommand:
                    command = new WindowsApplicationSendKeysCommand();
                    commandParams = new WindowsApplicationSendKeysCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.WindowsApplicationSetCheckboxCommand:
                    command = new WindowsApplicationSetCheckboxCommand();
                    commandParams = new WindowsApplicationSetCheckboxCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.WindowsApplicationSelectDropdownCommand:
                    command = new WindowsApplicationSelectDropdownCommand();
                    commandParams = new WindowsApplicationSelectDropdownCommandParams(playParameters, instruction.Variables);
                    break;

                // The Excel commands receive the scope factory rather than resolved services; only
                // the read command also takes the instruction.
                case CommandTypes.ReadExcelCellCommand:
                    command = new ReadExcelCellCommand(instruction, _scopeFactory);
                    commandParams = new ReadExcelCellCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.WriteExcelCellCommand:
                    command = new WriteExcelCellCommand(_scopeFactory);
                    commandParams = new WriteExcelCellCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.ValidateExcelCellCommand:
                    command = new ValidateExcelCellCommand(_scopeFactory);
                    commandParams = new ValidateExcelCellCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.OpenDownloadedFileCommand:
                    command = new OpenDownloadedFileCommand(instruction);
                    commandParams = new OpenDownloadedFileCommandParams(playParameters, instruction.Variables);
                    break;

                case CommandTypes.TextToAutomateCommand:
                    command = new TextToAutomateCommand(_playwrightHelper, instruction);
                    commandParams = new TextToAutomateCommandParams(playParameters, instruction.Variables);
                    break;

                // The SAP session id and connection flag are read once here, while the command is
                // being built, so the command receives the SAP state as it was before Execute
                // starts.
                case CommandTypes.SapScriptBlockCommand:
                    var sapSessionId = _sapGuiApplication.GetCurrentSessionId();
                    var isConnectedToSap = _sapGuiApplication.IsConnectedToSap();
                    var sapVars = instruction.CyvovelVariables;
                    command = new SapScriptBlockCommand(sapSessionId, isConnectedToSap, sapVars);
                    commandParams = new SapScriptBlockCommandParams(playParameters, instruction.Variables);
                    break;
            }

            // Every switch outcome, including no match, leaves through the private overload, so
            // its null check and screenshot step apply to all paths except the conversion failure
            // handled above.
            return await ExecuteCommand(command, commandParams, instruction, instructionCfg, token);
        }

        /// <summary>
        /// Executes the specified command with the provided parameters and instruction context.
        /// Returns the command's result after taking a screenshot, or an error result if the command or its parameters are missing.
        /// </summary>
        private static async Task<InstructionExecutePluginResult> ExecuteCommand(
            BaseCommand command,
            CommandParams commandParams,
            PlayableScriptCommandInstruction instruction,
            InstructionConfiguration instructionCfg,
            CancellationToken token)
        {
            // Null here means the switch had no case for the type; in that path the instruction is
            // used only for its CommandType text in the error.
            if (command == null || commandParams == null)
            {
                return BuildErrorResult(instruction);
            }

            // The instruction and its configuration are attached before Execute, which runs with
            // these parameters.
            commandParams.SetExecutionContext(instruction, instructionCfg);

            var result = await command.Execute(commandParams, token);
            // The screenshot step gets the finished result and runs for error results as well as
            // successes; if Execute throws, this line is not reached and the exception propagates.
            command.TakeScreenshot(commandParams, result);

            return result;
        }

        /// <summary>
        /// Returns the active Playwright integrator when the Playwright engine is selected and a browser session is running; otherwise, returns <see langword="null"/>.
        /// </summary>
        private async Task<PlaywrightWebAutomationIntegrator> RunningPlaywrightBrowserAsync()
        {
            // The scope lasts only for this call and is disposed when the method returns.
            using var scope = _scopeFactory.CreateScope();
            var resolver = scope.ServiceProvider.GetService<IPlaybackEngineResolver>();
            var integratorsRepository = scope.ServiceProvider.GetService<IWebAutomationIntegratorsRepository>();
            
            // GetService returns null for an unregistered service, so a missing resolver or
            // repository, a different engine, or no started browser all lead to null; comparing
            // with != true treats a null IsWebBrowserStarted result the same as false.
            if (resolver?.Resolve() != PlaybackEngineKind.Playwright || integratorsRepository?.IsWebBrowserStarted() != true)
            {
                return null;
            }

            var integrator = await integratorsRepository.GetChromeOrEdgeIntegrator(true);
            // The as cast yields null instead of throwing when the integrator is of another type.
            return integrator as PlaywrightWebAutomationIntegrator;
        }

        /// <summary>
        /// Builds the error used both for an unreadable type and for a type with no case; an
        /// exception, when given, is only logged, and the result carries the formatted message, the
        /// not-found error code and the raw CommandType text as its argument.
        /// </summary>
        private static InstructionExecutePluginResult BuildErrorResult(
            PlayableScriptCommandInstruction instruction,
            Exception ex = null)
        {
            var message = string.Format(CyvovelStrings.NoCommandFound, instruction.CommandType);
            if (ex != null)
            {
                Logger.Error(ex, LogCyvovelContext.WebPlayer, message);
            }

            return InstructionExecutePluginResult.BuildErrorResult(
                message,
                ErrorCodes.CommandFactoryRequestedCommandNotFound,
                new[] { instruction.CommandType });
        }
    }
}
