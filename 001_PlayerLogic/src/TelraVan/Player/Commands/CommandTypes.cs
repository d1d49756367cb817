/*
 * Lists the command names a command instruction can carry. PlayableScriptWebInstruction stores
 * CommandType as a string, so a member's name, not its number, is what ties it to an instruction.
 */
namespace TelraVan.Player.Commands;

/// <summary>
/// The commands a command instruction can name in its CommandType.
/// </summary>
public enum CommandTypes
{
    ApiCallCommand,
    CaptureValueFromFileAICommand,
    CheckFileExistsCommand,
    ChooseFileToOpenVariableCommand,
    ChooseFileToSaveAsVariableCommand,
    CloseSapSessionCommand,
    CreateAIValueCommand,
    EnvironmentVariableCommand,
    EvaluateCommand,
    /// <summary>
    /// FormDefinition and FunctionLibraryFunctionDefinition lack the Command suffix the other
    /// members share.
    /// </summary>
    FormDefinition,
    FunctionLibraryFunctionDefinition,
    MfaCodeQrCommand,
    OpenDownloadedFileCommand,
    OpenEmailCommand,
    OpenUrlCommand,
    ReadExcelCellCommand,
    RunScriptCommand,
    SapScriptBlockCommand,
    ShowConfirmDialogCommand,
    ShowMessageCommand,
    SkipInstructionCommand,
    SoundCommand,
    TextToAutomateCommand,
    ValidateCommand,
    ValidateExcelCellCommand,
    ValidateExpressionAICommand,
    ValidateValueFromFileAICommand,
    WaitCommand,
    WindowsApplicationClickElementCommand,
    WindowsApplicationEnterTextCommand,
    WindowsApplicationSelectDropdownCommand,
    WindowsApplicationSendKeysCommand,
    WindowsApplicationSetCheckboxCommand,
    WriteExcelCellCommand
}
