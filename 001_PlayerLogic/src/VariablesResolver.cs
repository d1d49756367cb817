/*
 * Resolves a playable instruction's variables before it runs. Each variable's raw value has its
 * parameter references replaced through the play parameters. Expression variables are then
 * evaluated through the expressions resolver, and the result is written back onto the variable and
 * into the instruction's actual value. Resolve walks the variables in list order and returns the
 * first failed evaluation it meets; otherwise, after resolving any SAP GUI command array slots in
 * place, it returns a new passed result. When the instruction uses sensitive data, logged values
 * are replaced with a masking string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Cyvovel.Infra;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces;
using NLog;
using EvaluationResult = Cyvovel.Infra.ExpressionResolver.Cyvovel.EvaluationResult;

namespace PlayerLogic
{
    public class VariablesResolver : IVariablesResolver
    {
        private IPlayParameters _playParameters;

        private ICyvovelExpressionsResolver _cyvovelExpressionsResolver;
        private readonly Logger logger;

        public VariablesResolver(IPlayParameters playParameters, ICyvovelExpressionsResolver expressionsResolver)
        {
            _playParameters = playParameters;
            _cyvovelExpressionsResolver = expressionsResolver;
            logger = LogManager.GetCurrentClassLogger();
        }

   //resolves instruction's variables; returns the failed evaluation result if something went wrong,
   //otherwise a passed evaluation result
        public EvaluationResult Resolve(PlayableScriptBaseInstruction instruction)
        {
            if (ShouldResolveVariables(instruction))
            {
                // With sensitive data only the instruction type is logged, otherwise the whole
                // instruction through its ToString, so the instruction's other content stays out
                // of the log.
                logger.Debug(LogCyvovelContext.RunCycle, "Start resolving instruction variables. Instruction - " + (((PlayableInstructionBaseData)instruction).UsingSensitiveData == true ? (object)instruction.Type : (object)instruction)?.ToString());
                // Comes back null when the list is empty or every variable was already calculated,
                // and also when the last resolved variable was not an expression; the check below
                // treats null as not failed.
                EvaluationResult evaluationResult = ResolveInstructionVariables(instruction);
                // A failure returns here, so the command array below is not resolved and no passed
                // result is created.
                if (ShouldStopResolvingCaseOfError(evaluationResult))
                {
                    return evaluationResult;
                }

                logger.Debug(LogCyvovelContext.RunCycle, "Finished resolving instruction variables");
            }
            else
            {
                logger.Debug(LogCyvovelContext.RunCycle, "Instruction variable will not be resolved, probobly hidden instruction or with no variables. Instruction - " + ((object)instruction)?.ToString());
            }

   //resolve sap gui command array if exists
            ResolveSapGuiCommandArray(instruction);

            // Any non-failed outcome is replaced by a fresh passed result, so evaluated expression
            // strings reach callers only through the variables and the instruction's actual value.
            return CreateDefaultPassedEvaluationResult();
        }

        /// <summary>
        /// Resolves parameter references (e.g. {MM_Search}) in the SAP GUI command array slots.
        /// Done once here so that retries, error messages, and reports all use the resolved values.
        /// </summary>
        private void ResolveSapGuiCommandArray(PlayableScriptBaseInstruction instruction)
        {
            // Only web instructions with a non-null command array are handled; everything else
            // returns without change.
            if (!(instruction is PlayableScriptWebInstruction webInstruction) || webInstruction.SapGuiCommandValue == null)
            {
                return;
            }

            // On the first call a copy of the current slots is stored as the template list, and
            // later calls reuse it. Each slot is therefore re-resolved from its original text,
            // such as "{MM_Search}", rather than from a value already resolved on an earlier pass.
            var templates = webInstruction.SapGuiCommandValueTemplate ??= new List<string>(webInstruction.SapGuiCommandValue);

            // Bounding by both counts keeps a template list of a different length from indexing
            // past either list.
            for (int i = 0; i < templates.Count && i < webInstruction.SapGuiCommandValue.Count; i++)
            {
                var template = templates[i];
                // Slots without parameter references keep whatever the live array already holds.
                if (!string.IsNullOrEmpty(template) && _playParameters.IsContainsParameters(template))
                {
                    // Expression handling is turned off here, and only the substituted text is
                    // used; the tuple's flag is ignored.
                    var resolved = _playParameters.ReplaceVariableParameters(template, false).Item1;
                    var shownValue = ((PlayableInstructionBaseData)instruction).UsingSensitiveData == true ? Constants.SensitiveString : resolved;
                    logger.Debug(LogCyvovelContext.RunCycle, $"Resolved command array slot {i}: '{template}' -> '{shownValue}'");
                    webInstruction.SapGuiCommandValue[i] = resolved;
                }
            }
        }

        private EvaluationResult ResolveInstructionVariables(PlayableScriptBaseInstruction instruction)
        {
            EvaluationResult result = null;
            // Variables is not null-checked here, because Resolve calls this only after
            // ShouldResolveVariables has confirmed a non-null list.
            foreach (PlayableScriptVariable variable in instruction.Variables)
            {
                // Skipped only when both hold; a calculated variable whose final value is empty is
                // resolved again.
                if (variable.IsVariableCalculated && !string.IsNullOrEmpty(variable.FinalValue))
                {
                    HandleVariableAlreadyResolved(variable, instruction);
                    continue;
                }

                // The result is overwritten on each pass, so when nothing fails the return value
                // comes from the last variable resolved.
                result = ResolveVariable(variable, instruction);

                // Passing true logs an error before the failed result is returned.
                if (ShouldStopResolvingCaseOfError(result, true))
                {
                    return result;
                }
            }

            return result;
        }

        private void HandleVariableAlreadyResolved(PlayableScriptVariable variable, PlayableScriptBaseInstruction instruction)
        {
            logger.Debug(LogCyvovelContext.RunCycle, $"Variable '{variable.Name}' was already calculated and got the final value: '{(((PlayableInstructionBaseData)instruction).UsingSensitiveData == true ? Constants.SensitiveString : variable.FinalValue)}'");
        }

        private static bool ShouldResolveVariables(PlayableScriptBaseInstruction instruction)
        {
            // Hidden instructions are skipped even when they have variables.
            return instruction.Variables != null && !instruction.IsHidden;
        }

        private static EvaluationResult CreateDefaultPassedEvaluationResult()
        {
            return new EvaluationResult(ExpressionResultStatus.Passed);
        }

        private EvaluationResult ResolveVariable(PlayableScriptVariable variable, PlayableScriptBaseInstruction instruction)
        {

            logger.Debug(LogCyvovelContext.RunCycle, "Start resolving variable: '" + (((PlayableInstructionBaseData)instruction).UsingSensitiveData == true ? Constants.SensitiveString : variable.Name) + "'");

            EvaluationResult evaluationResult = null;
            // Item1 is the substituted text and Item2 a flag that, together with IsParameter,
            // decides below whether the variable counts as calculated.
            Tuple<string, bool> tuple = _playParameters.ReplaceVariableParameters(variable.Value, variable.IsExpression);

            // This holds the substituted text first; for an expression, ResolveVariableExpression
            // evaluates it and overwrites it with the result.
            variable.CalculatedValue = tuple.Item1;

            // The decision reads the raw Value and the calculated flag, not the substituted text.
            if (ShouldResolveExpression(variable))
            {
                evaluationResult = ResolveVariableExpression(variable, instruction);
            }

            // The variable is marked calculated and its final value copied to the instruction only
            // when Item2 is true and it is assigned to a parameter or contains parameter
            // references. This can also run after an expression was evaluated.
            if (IsParameter(variable) && tuple.Item2)
            {
                variable.IsVariableCalculated = true;
                instruction.ActualValue = variable.FinalValue;
            }

            logger.Debug(LogCyvovelContext.RunCycle, $"Finish resolving variable: '{variable.Name}', got the final value: '{(((PlayableInstructionBaseData)instruction).UsingSensitiveData == true ? Constants.SensitiveString : variable.FinalValue)}'");
            // Null when no expression was evaluated, which callers read as not failed.
            return evaluationResult;
        }

        private bool IsParameter(PlayableScriptVariable variable)
        {
            return variable.IsAssignToParameter || (!string.IsNullOrEmpty(variable.Value) && _playParameters.IsContainsParameters(variable.Value));
        }

        private EvaluationResult ResolveVariableExpression(PlayableScriptVariable variable, PlayableScriptBaseInstruction instruction)
        {
            EvaluationResult evaluationResult;
            try
            {
                // The parameter-substituted text is what gets evaluated, together with the
                // variable's options, the instruction settings, its Cyvovel variables and the
                // sensitive-data flag.
                object obj = _cyvovelExpressionsResolver.Resolve(variable.CalculatedValue, variable.Options, instruction.Settings, instruction.CyvovelVariables, instruction.UsingSensitiveData);
                string expressionResultAsString = GetExpressionResultAsString(obj, instruction);
                evaluationResult = new EvaluationResult(ExpressionResultStatus.Passed, expressionResultAsString);
                variable.IsVariableCalculated = true;
                variable.CalculatedValue = evaluationResult.Result;
                instruction.ActualValue = variable.FinalValue;
            }
            catch (Exception exception)
            {
                logger.Error(exception, LogCyvovelContext.RunCycle, "Unhandled exception occurred while trying to evaluate expression");
                // Any exception becomes a failed result, but only an ArgumentException carries its
                // message. The calculated flag and value are cleared so that a later pass
                // evaluates the variable again.
                evaluationResult = ((!(exception is ArgumentException)) ? new EvaluationResult(ExpressionResultStatus.Failed) : new EvaluationResult(ExpressionResultStatus.Failed, exception.Message));
                variable.IsVariableCalculated = false;
                variable.CalculatedValue = null;
            }

            return evaluationResult;
        }

        private static string GetExpressionResultAsString(object result, PlayableScriptBaseInstruction instruction)
        {
            // Dates go through the player's date formatter with the instruction so its settings
            // apply, and times use the time format in the instruction settings.
            if (result is DateTime dateTime)
            {
                return new PlayerDateFormatter
                {
                    Date = dateTime,
                    Instruction = instruction
                }.GetVariableFormattedDate();
            }

            if (result is TimeOnly timeOnly)
            {
                return ExpressionDateUtils.FormatTime(timeOnly, instruction.Settings);
            }

            // Numbers are lower-cased after ToString, so a double printed as "1E+20" becomes
            // "1e+20" and "NaN" becomes "nan". A null result yields null.
            if (DataTypeUtils.IsNumber(result, out _))
            {
                return result?.ToString()?.ToLower();
            }

            return result?.ToString();
        }

        private static bool ShouldResolveExpression(PlayableScriptVariable variable)
        {
            // Only expression variables that are not yet calculated and have a non-empty raw value
            // are evaluated.
            return variable.IsExpression && !variable.IsVariableCalculated && !string.IsNullOrEmpty(variable.Value);
        }

        /// <summary>
        /// NotNullWhen(true) tells the compiler the argument is non-null whenever this returns
        /// true; null or any status other than Failed returns false.
        /// </summary>
        private bool ShouldStopResolvingCaseOfError([NotNullWhen(true)] EvaluationResult evaluationResult, bool shouldShowMessage = false)
        {
            if (evaluationResult != null && evaluationResult.Status == ExpressionResultStatus.Failed)
            {
                if (shouldShowMessage)
                {
                    logger.Error(LogCyvovelContext.RunCycle, "Error while trying to calculate expression");
                }

                return true;
            }

            return false;
        }
    }
}
