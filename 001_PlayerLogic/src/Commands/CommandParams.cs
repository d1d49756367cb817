/*
 * Base for command parameters that fills the properties of derived classes from script variables
 * by reflection. The constructor resolves each variable's value through the play parameters when
 * needed and parses it by its declared type. It writes the value both to the public property of
 * the same name, if there is one, and to the Variables dictionary. The first failure records
 * ErrorMessage and stops further binding. Commands test HasInvalidParameters before acting, and
 * SetExecutionContext adds per-instruction flags and the timeout afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLog;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.Log;

namespace PlayerLogic.Commands
{
    public class CommandParams
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public string ErrorMessage { get; private set; }
        public bool HasInvalidParameters => !string.IsNullOrEmpty(ErrorMessage);
        /// <summary>
        /// Stays null when the constructor received no variables. Otherwise it holds each parsed
        /// value as an int, bool or string, keyed by variable name; a later variable with the same
        /// name overwrites an earlier one.
        /// </summary>
        public IDictionary<string, object> Variables { get; }

        public bool UsingSensitiveData { get; set; }
        public bool ShouldTakeScreenshot { get; set; }
        public int TimeoutMs { get; set; }

        public void SetExecutionContext(PlayableScriptCommandInstruction instruction,
            InstructionConfiguration instructionCfg)
        {
            UsingSensitiveData = instruction?.UsingSensitiveData ?? false;
            ShouldTakeScreenshot = instructionCfg?.ShouldTakeScreenshots ?? false;
            // A null instruction gives TimeoutMs = 0, which the save command replaces with its own
            // default.
            TimeoutMs = instruction?.GetTimeout() ?? 0;
        }

        protected CommandParams(TelraVan.Interfaces.Player.IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables)
        {
            ErrorMessage = string.Empty;
            // This early return leaves Variables null and all properties at their initializers,
            // and the parameters still count as valid because ErrorMessage is empty.
            if(variables == null || !variables.Any())
            {
                return;
            }
            // dynamic assigning of properties (variables) values
            var type = GetType();
            // In C#, derived-class property initializers run before this base constructor, so
            // values written here are not overwritten by defaults such as Path = string.Empty.
            // Name matching is case-sensitive, so a variable named path does not set Path.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var propertyNameToInfoMap = properties.ToDictionary(prop => prop.Name);
            Variables = (variables != null && variables.Any()) ? new Dictionary<string, object>() : null;
            foreach (var variable in variables)
            {
                // Only non-expression variables without a cached value are resolved. The result is
                // stored on the variable object itself, so later parameter objects built from the
                // same variable reuse it.
                if(!variable.IsExpression && variable.CalculatedValue == null)
                {
                    variable.CalculatedValue = playParameters.ReplaceVariableParameters(variable.Value, variable.IsExpression).Item1;
                }

                switch (variable.TypeAsEnum)
                {
                    case PlayableScriptVariableType.Int:
                        // For example, an Int variable Sleep with value "3" sets Sleep = 3 and
                        // Variables["Sleep"] = 3. A value "abc" records "Invalid integer value abc
                        // for variable 'Sleep'" and returns, so later variables stay unbound.
                        if (!ParseIntValue(variable, propertyNameToInfoMap))
                        {
                            return;
                        }
                        break;
                    case PlayableScriptVariableType.Bool:
                        if (!ParseBoolValue(variable, propertyNameToInfoMap))
                        {
                            return;
                        }
                        break;
                    case PlayableScriptVariableType.String:
                        ParseStringValue(variable, propertyNameToInfoMap);
                        break;
                    default:
                        ErrorMessage = $"Type '{variable.TypeAsEnum}' is not supported for variable '{variable.Name}'";
                        Logger.Error(LogCyvovelContext.CrossComponent,ErrorMessage);
                        return;
                }
            }
        }

        private bool ParseIntValue(PlayableScriptVariable variable, IDictionary<string, PropertyInfo> propertyNameToInfoMap)
        {
            bool result = false;
            if (int.TryParse(variable.FinalValue, out var parsedValue))
            {
                if (propertyNameToInfoMap.TryGetValue(variable.Name, out var propertyInfo))
                {
                    propertyInfo.SetValue(this, parsedValue);
                }

                if (Variables != null)
                {
                    Variables[variable.Name] = parsedValue;
                }

                result = true;
            }
            else
            {
                ErrorMessage = $"Invalid integer value {variable.FinalValue} for variable '{variable.Name}'";
                Logger.Error(LogCyvovelContext.CrossComponent, ErrorMessage);
            }

            return result;
        }

        private bool ParseBoolValue(PlayableScriptVariable variable, IDictionary<string, PropertyInfo> propertyNameToInfoMap)
        {
            bool result = false;
            // bool.TryParse accepts only true or false, ignoring case and surrounding whitespace,
            // so "1" or "yes" invalidates the whole parameter set.
            if (bool.TryParse(variable.FinalValue, out var parsedValue))
            {
                if (propertyNameToInfoMap.TryGetValue(variable.Name, out var propertyInfo))
                {
                    propertyInfo.SetValue(this, parsedValue);
                }

                if (Variables != null)
                {
                    Variables[variable.Name] = parsedValue;
                }

                result = true;
            }
            else
            {
                ErrorMessage = $"Invalid boolean value {variable.FinalValue} for variable '{variable.Name}'";
                Logger.Error(LogCyvovelContext.CrossComponent, ErrorMessage);
            }

            return result;
        }

        /// <summary>
        /// String variables cannot fail, because the final value is stored as it is.
        /// </summary>
        private void ParseStringValue(PlayableScriptVariable variable, IDictionary<string, PropertyInfo> propertyNameToInfoMap)
        {
            if (propertyNameToInfoMap.TryGetValue(variable.Name, out var propertyInfo))
            {
                propertyInfo.SetValue(this, variable.FinalValue);
            }

            if (Variables != null)
            {
                Variables[variable.Name] = variable.FinalValue;
            }
        }
    }
}
