/*
 * Generates a time-based one-time code from the secret, algorithm, digit count and period in its
 * parameters, and returns it as a script variable named by ParameterName. The variable dictionary
 * comes from the constructor, and a null or empty generated code counts as failure.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Utils;
using TelraVan.Player;

namespace PlayerLogic.Commands
{
    public class MfaCodeQrCommand : BaseCommand
    {
        /// <summary>
        /// The dictionary the factory takes from instruction.CyvovelVariables; a non-empty one is
        /// written into directly, so the new code also appears in that instruction's map.
        /// </summary>
        private IDictionary<string, string> cyvovelVariables;

        public MfaCodeQrCommand(IDictionary<string, string> cyvovelVariables)
        {
            this.cyvovelVariables = cyvovelVariables;
        }

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not MfaCodeQrCommandParams totpCommandParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid GenerateTotpCode command parameters", ErrorCodes.WebPlayerMfaCodeQrCommandInvalidParameters);
            }
            TokenUtils.ThrowIfCancellationRequested(token);

            if (totpCommandParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(totpCommandParams.ErrorMessage, ErrorCodes.WebPlayerMfaCodeQrCommandInvalidParameters);
            }
            TokenUtils.ThrowIfCancellationRequested(token);

            string generatedCode = TotpUtils.GenerateCode(
                totpCommandParams.Secret,
                totpCommandParams.Algorithm,
                totpCommandParams.Digits, 
                totpCommandParams.Period);

            TokenUtils.ThrowIfCancellationRequested(token);

            if (!string.IsNullOrEmpty(generatedCode))
            {
                // A null or empty dictionary is replaced by a new one before writing; a non-empty
                // one keeps its entries and gains or overwrites the ParameterName key.
                if (!(cyvovelVariables?.Count > 0))
                {
                    cyvovelVariables = new Dictionary<string, string>();
                }
                cyvovelVariables[totpCommandParams.ParameterName] = generatedCode;
            }

            // The same null-or-empty test chooses the error result, so a failed generation leaves
            // the dictionary unchanged and returns no variables.
            var result = string.IsNullOrEmpty(generatedCode) ?
            InstructionExecutePluginResult.BuildErrorResult(
                "Error generating MFA code",
                ErrorCodes.WebPlayerMfaCodeQrCommandStatusFail)
            : new InstructionExecutePluginResult(InstructionRunStatus.OK)
            {
                CyvovelVariables = cyvovelVariables
            };

            return await Task.FromResult(result);
        }
    }
}
