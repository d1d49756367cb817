/*
 * Creates, reads or deletes a variable in the current user's environment, chosen by the Type text
 * of its parameters. Create and Delete edit the user Environment registry key directly and then
 * broadcast a setting-change message. UseExisting reads the user-level value and returns it as a
 * script variable whose name is held in Value. Parameter type and validity are checked first, and
 * a variable missing for UseExisting or Delete gives a not-found error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.win;
using TelraVan.Player;

namespace PlayerLogic.Commands
{
    public class EnvironmentVariableCommand : BaseCommand
    {
        private const string EnvironmentKeyPath = "Environment";

        /// <summary>
        /// Map returned by UseExisting; the factory builds a new command for each call, so it
        /// starts empty on every run.
        /// </summary>
        private readonly Dictionary<string, string> cyvovelVariables = new();

        public override async Task<InstructionExecutePluginResult> Execute(CommandParams commandParams, CancellationToken token)
        {
            if (commandParams is not EnvironmentVariableCommandParams envCommandParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult("Invalid environment variable command parameters", ErrorCodes.WindowsApplicationEnvironmentVariableCommandInvalidParameters);
            }

            // Token is checked at each step.
            TokenUtils.ThrowIfCancellationRequested(token);

            if (envCommandParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(envCommandParams.ErrorMessage, ErrorCodes.WindowsApplicationEnvironmentVariableCommandInvalidParameters);
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Type is parsed case-sensitively as an EnvironmentVariableType, and the switch runs
            // only when that parse succeeds.
            if (Enum.TryParse(envCommandParams.Type, out EnvironmentVariableType variableType))
            {
                switch (variableType)
                {
                    case EnvironmentVariableType.Create:
                        // SetValue overwrites any existing value of the same name without checking
                        // for it first.
                        SetUserEnvironmentVariable(envCommandParams.Name, envCommandParams.Value);
                        break;

                    case EnvironmentVariableType.UseExisting:
                        // The User target reads the per-user stored value, so a variable written
                        // by an earlier Create is found even though this process's own environment
                        // block was not changed by that write.
                        var envValue = Environment.GetEnvironmentVariable(envCommandParams.Name, EnvironmentVariableTarget.User);
                        if (envValue != null)
                        {
                            // Value names the script variable that receives the result: with Name
                            // MY_ENV and Value myVar, the returned map holds myVar set to the
                            // contents of MY_ENV.
                            cyvovelVariables[envCommandParams.Value] = envValue;
                            return new InstructionExecutePluginResult(InstructionRunStatus.OK)
                            {
                                CyvovelVariables = cyvovelVariables
                            };
                        }
                        return InstructionExecutePluginResult.BuildErrorResult(
                            $"Environment variable '{envCommandParams.Name}' not found",
                            ErrorCodes.WindowsApplicationEnvironmentVariableCommandNotFound,
                            null);

                    case EnvironmentVariableType.Delete:
                        // Existence is checked first because DeleteValue is called with
                        // throwOnMissingValue set to false, which would let a missing name pass
                        // without any error.
                        if (Environment.GetEnvironmentVariable(envCommandParams.Name, EnvironmentVariableTarget.User) != null)
                        {
                            DeleteUserEnvironmentVariable(envCommandParams.Name);
                        }
                        else
                        {
                            return InstructionExecutePluginResult.BuildErrorResult(
                                $"Environment variable '{envCommandParams.Name}' not found",
                                ErrorCodes.WindowsApplicationEnvironmentVariableCommandNotFound,
                                null);
                        }
                        break;
                }
            }

            TokenUtils.ThrowIfCancellationRequested(token);

            // Create a result indicating success
            var result = new InstructionExecutePluginResult(InstructionRunStatus.OK);
            return await Task.FromResult(result);
        }

        private static void SetUserEnvironmentVariable(string name, string value)
        {
            // CreateSubKey opens the Environment key writable, creating it if absent, and the
            // value is stored as a plain string.
            using (RegistryKey environmentKey = Registry.CurrentUser.CreateSubKey(EnvironmentKeyPath, true))
            {
                environmentKey.SetValue(name, value, RegistryValueKind.String);
                BroadcastEnvironmentChange();
            }
        }

        private static void DeleteUserEnvironmentVariable(string name)
        {
            // OpenSubKey does not create the key; Delete reaches this method only after the
            // existence check in Execute.
            using (RegistryKey environmentKey = Registry.CurrentUser.OpenSubKey(EnvironmentKeyPath, true))
            {
                environmentKey.DeleteValue(name, false);
                BroadcastEnvironmentChange();
            }
        }

        /// <summary>
        /// Sends WM_SETTINGCHANGE with the text Environment so programs listening for it can reload
        /// user variables; SendNotifyMessage does not wait for them to handle it.
        /// </summary>
        private static void BroadcastEnvironmentChange()
        {
            // Notify the system that the environment has changed
            Win32Api.SendNotifyMessage((IntPtr)0xFFFF, Win32Api.WM_SETTINGCHANGE, UIntPtr.Zero, EnvironmentKeyPath);
        }
    }
}
