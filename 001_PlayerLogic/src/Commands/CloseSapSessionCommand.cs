/*
 * Closes the SAP GUI session through the injected application wrapper and, when requested, also
 * closes SAP Logon through the recorder logic. Execute rejects a wrong parameter type and parsing
 * errors with the general error code and checks cancellation between steps. Any exception from the
 * closing calls is logged and mapped to CloseSapSessionFailed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using TelraVan.Player;
using PlayerLogic.Commands;
using PlayerLogic.Interfaces.Sap;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// Command to close SAP session and optionally SAP Logon application.
    /// </summary>
    public class CloseSapSessionCommand : BaseCommand
    {
        private readonly ISapGuiApplication _sapGuiApplication;
        private readonly ISapRecorderLogic _sapRecorderLogic;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public CloseSapSessionCommand(ISapGuiApplication sapGuiApplication, ISapRecorderLogic sapRecorderLogic)
        {
            _sapGuiApplication = sapGuiApplication;
            _sapRecorderLogic = sapRecorderLogic;
        }

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            var closeSapSessionParams = commandParams as CloseSapSessionCommandParams;
            if (closeSapSessionParams == null)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    "Invalid CloseSapSession command parameters",
                    ErrorCodes.CloseSapSessionGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            if (closeSapSessionParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                    closeSapSessionParams.ErrorMessage,
                    ErrorCodes.CloseSapSessionGeneralError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Both calls share one try block, so the session is closed first. If CloseApp throws,
            // CloseSapLogon is not attempted and the command reports failure.
            try
            {
                _sapGuiApplication.CloseApp();
                
                if (closeSapSessionParams.CloseSapLogon)
                {
                    _sapRecorderLogic.CloseSapLogon();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Player, "Error processing CloseSapSession command");
                return InstructionExecutePluginResult.BuildErrorResult(
                    "Error closing SAP session",
                    ErrorCodes.CloseSapSessionFailed);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // The work above is synchronous, so awaiting an already completed task simply returns
            // the success result.
            return await Task.FromResult(new InstructionExecutePluginResult(InstructionRunStatus.Success));
        }
    }

    /// <summary>
    /// Parameters for managing SAP session closure.
    /// </summary>
    public class CloseSapSessionCommandParams : CommandParams
    {
        /// <summary>
        /// Bound from a Bool script variable named CloseSapLogon by the CommandParams constructor.
        /// It defaults to false, which leaves SAP Logon running.
        /// </summary>
        public bool CloseSapLogon { get; set; }

        public CloseSapSessionCommandParams(TelraVan.Interfaces.Player.IPlayParameters playParameters, System.Collections.Generic.IEnumerable<TelraVan.Player.PlayableScript.PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }
    }
}
