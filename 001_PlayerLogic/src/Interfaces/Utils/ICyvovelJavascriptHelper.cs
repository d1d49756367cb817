/*
 * Builds a wrapped script from user JavaScript and optional variables, builds error results, and
 * reads result dictionaries for the success flag, the inner result, the error text (first line
 * only by default) and the variables.
 */
using System.Collections.Generic;

namespace PlayerLogic.Interfaces.Utils;

public interface ICyvovelJavascriptHelper
{
    string CreateCyvovelScript(string script, IDictionary<string, string>? cyvovelVariables = null);
    IDictionary<string, object> CreateScriptExecutionErrorResult(string errorMessage);
    bool IsScriptExecutedSuccessfully(IDictionary<string, object> result);
    IDictionary<string, object>? GetScriptExecutionResult(IDictionary<string, object> result);
    string GetScriptExecutionError(IDictionary<string, object> result, bool onlyFirstLine = true);
    void SetCyvovelVariables(IDictionary<string, object> result, IDictionary<string, string> cyvovelVariables);
}
