using System.Runtime.InteropServices;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;

namespace PlayerLogic.Commands;

/// <summary>
/// Plays the sound file at Path to its end before the script goes on.
/// </summary>
public class SoundCommand : BaseCommand
{
    private const uint SND_SYNC = 0x0000;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_FILENAME = 0x00020000;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);

    public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
    {
        if (commandParams is not SoundCommandParams cmdParams || cmdParams.HasInvalidParameters)
        {
            return InstructionExecutePluginResult.BuildErrorResult("Invalid Sound command parameters", ErrorCodes.InvalidArgument);
        }

        TokenUtils.ThrowIfCancellationRequested(token);

        if (!PlaySound(cmdParams.Path, IntPtr.Zero, SND_FILENAME | SND_SYNC | SND_NODEFAULT))
        {
            return InstructionExecutePluginResult.BuildErrorResult($"The sound file '{cmdParams.Path}' could not be played", ErrorCodes.CommandFailedExecution);
        }

        return await Task.FromResult(new InstructionExecutePluginResult(InstructionRunStatus.Passed));
    }
}
