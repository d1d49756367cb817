/*
 * Builds the JavaScript text that runs a user's script with named variables, and reads the result
 * object that script hands back. CreateCyvovelScript declares each variable as a local and
 * rewrites the user's cyvovelVars.x references and 1-based [i] and [r,c] indexing into helper
 * calls. It ends with a try/catch that calls done with a status of 'success' or 'error' plus a
 * result. Once the host returns that object as a dictionary, IsScriptExecutedSuccessfully,
 * GetScriptExecutionResult and GetScriptExecutionError read it. SetCyvovelVariables then writes
 * each variable's final value, as a JavaScript literal, back into the dictionary that was passed
 * in. CreateScriptExecutionErrorResult builds the same error shape in C# for failures raised
 * outside the script.
 */
using PlayerLogic.Interfaces.Utils;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using System.Text.RegularExpressions;

namespace PlayerLogic.Utils
{
    public class CyvovelJavascriptHelper : ICyvovelJavascriptHelper
    {
        // Script template names 
        private const string CyvovelCodeFunctionName = "runCyvovelCode";
        /// <summary>
        /// Only the start of the rewritten names. RewriteMatrixAccess uses it to choose which
        /// indexed names become helper calls, and both cyvovelVars_ and cyvovelVars. begin with it.
        /// </summary>
        private const string CyvovelVarsPrefix = "cyvovelVars";
        /// <summary>
        /// Key names of the object passed to done and of the dictionary read back. The JavaScript
        /// text and the C# readers must use the same strings.
        /// </summary>
        private const string CyvovelScriptStatusVariable = "status";
        private const string CyvovelScriptResultVariable = "result";
        /// <summary>
        /// Removed from the front of an error message by GetScriptExecutionError, after the message
        /// is cut to its first line.
        /// </summary>
        private const string JavaScriptErrorPrefix = "javascript error: ";

        /// <summary>
        /// Used by GetCyvovelVariableStringValue to put a backslash in front of line breaks inside
        /// string values.
        /// </summary>
        private const string WindowsLineSeparator = "\r\n";
        private const string LinuxLineSeparator = "\n";

        // Cyvovel variables constants
        private static readonly string CyvovelVarsPrefixLegal = "cyvovelVars_";
        /// <summary>
        /// Users write cyvovelVars.name. CreateCyvovelScript swaps this prefix for
        /// CyvovelVarsPrefixLegal so the reference names the declared local cyvovelVars_name.
        /// </summary>
        private static readonly string CyvovelVarsPrefixFromUser = "cyvovelVars.";
        private const string Apostrophe = "'";
        private const string Quote = "\"";
        private const string BackSlash = "\\";
        private const string Tab = "\t";

        /// <summary>
        /// GetScriptExecutionStatusKey lower-cases these names into the status strings 'success'
        /// and 'error' used in the script result. Parsing them back ignores case.
        /// </summary>
        private enum CyvovelScriptExecutionStatus
        {
            Success,
            Error
        }

        #region Public API

        /// <summary>
        /// Creates a Cyvovel JavaScript script
        /// </summary>
        /// <param name="script">original script</param>
        /// <param name="cyvovelVariables">cyvovel variables to be generated as part of the script</param>
        /// <returns>new cyvovel script</returns>
        public string CreateCyvovelScript(string script, IDictionary<string, string> cyvovelVariables = null)
        {
            // The last argument the host passes to the script is taken as the completion callback.
            // Every exit path below, including window.onerror, reports through done.
            var cyvovelScript = new StringBuilder($"var done = arguments[arguments.length - 1];{Environment.NewLine}{Environment.NewLine}");

            // The helpers are placed at top level before runCyvovelCode. This lets the user's code
            // call httpGet, httpPost, parseCyvovelValue, cyvovelTypeOf and the 1-based array and
            // matrix accessors.
            cyvovelScript.AppendLine(CreateCyvovelUtilityFunctions());
            // Declared async so the user's code may use await; the wrapper at the end awaits it.
            cyvovelScript.AppendLine("async function runCyvovelCode() {");

            if (cyvovelVariables != null && cyvovelVariables.Any())
            {
                foreach (var varName in cyvovelVariables.Keys)
                {
                    // Turns the stored string into a JavaScript literal. For example, name count
                    // with value 5 emits var cyvovelVars_count = parseCyvovelValue(5);, and value
                    // abc emits parseCyvovelValue('abc').
                    var varValue = GetCyvovelVariableValue(cyvovelVariables[varName]);
                    cyvovelScript.AppendLine($"{Tab}var {CyvovelVarsPrefixLegal}{varName} = parseCyvovelValue({varValue});");
                }
            }

            cyvovelScript.Append(Tab);
            // Plain text replacement, so cyvovelVars.total becomes cyvovelVars_total wherever it
            // appears, matching the locals declared above.
            var processedUserScript = script.Replace(CyvovelVarsPrefixFromUser, CyvovelVarsPrefixLegal);
            // Must run after the prefix swap, because RewriteMatrixAccess only rewrites names that
            // start with cyvovelVars.
            var rewrittenUserScript = RewriteMatrixAccess(processedUserScript);
            cyvovelScript.AppendLine(rewrittenUserScript);

            // Builds the returned object with one entry per variable, keyed by its plain name. For
            // x it emits x: { "val": cyvovelVars_x, "type": typeof cyvovelVars_x }, and with no
            // variables the object is empty. FormatCyvovelVariableValue later reads exactly these
            // val and type keys.
            cyvovelScript.Append($"{Tab}return {{ ");
            if (cyvovelVariables != null && cyvovelVariables.Any())
            {
                var varNames = cyvovelVariables.Keys.ToList();
                for (var i = 0; i < varNames.Count; i++)
                {
                    cyvovelScript.Append($"{varNames[i]}: {{ \"val\": {CyvovelVarsPrefixLegal}{varNames[i]}, \"type\": typeof {CyvovelVarsPrefixLegal}{varNames[i]} }} ");
                    // Puts a comma only between entries, never after the last one.
                    cyvovelScript.Append(i < varNames.Count - 1 ? ", " : string.Empty);
                }
            }
            cyvovelScript.AppendLine(" };");

            cyvovelScript.AppendLine("}");
            cyvovelScript.Append(Environment.NewLine);

            // The status strings come from the enum so that IsScriptExecutedSuccessfully and
            // GetScriptExecutionError can parse them back.
            var success = GetScriptExecutionStatusKey(CyvovelScriptExecutionStatus.Success);
            var error = GetScriptExecutionStatusKey(CyvovelScriptExecutionStatus.Error);
            // Thrown errors, including rejections from awaited calls inside runCyvovelCode, are
            // caught here. They are reported as { status: 'error', result: { error: message } },
            // the same shape CreateScriptExecutionErrorResult builds in C#.
            cyvovelScript.AppendLine("try {");
            cyvovelScript.AppendLine("\tvar result = await runCyvovelCode();");
            cyvovelScript.AppendLine($"{Tab}done({{ '{CyvovelScriptStatusVariable}': '{success}', '{CyvovelScriptResultVariable}': result }});");
            cyvovelScript.AppendLine("} catch (e) {");
            cyvovelScript.AppendLine($"{Tab}done({{ '{CyvovelScriptStatusVariable}': '{error}', '{CyvovelScriptResultVariable}': {{ '{error}': e.message }} }});");
            cyvovelScript.AppendLine("}");

            return cyvovelScript.ToString();
        }

        /// <summary>
        /// Creates a script execution error result based on the supplied error message
        /// </summary>
        /// <param name="errorMessage">user friendly error message</param>
        /// <returns>script execution error results</returns>
        public IDictionary<string, object> CreateScriptExecutionErrorResult(string errorMessage)
        {
            // Returns { status: 'error', result: { error: errorMessage } }, so
            // GetScriptExecutionError reads it the same way as an error reported by the script.
            var error = GetScriptExecutionStatusKey(CyvovelScriptExecutionStatus.Error);
            return new Dictionary<string, object>() 
            { 
                { CyvovelScriptStatusVariable, error },
                { CyvovelScriptResultVariable, new Dictionary<string, object>
                    {
                        { error, errorMessage }
                    }
                }
            };
        }

        /// <summary>
        /// Determines whether the supplied script execution result indicates of success
        /// </summary>
        /// <param name="result">script execution results</param>
        /// <returns>true if script execution ended in success, false otherwise</returns>
        public bool IsScriptExecutedSuccessfully(IDictionary<string, object> result)
        {
            // A missing dictionary, missing status key, non-string status or unknown name all
            // count as failure. The match ignores case, so 'Success' also passes.
            if (result != null && result.TryGetValue(CyvovelScriptStatusVariable, out object status) && status is string executionStatus)
            {
                if (Enum.TryParse(executionStatus, true, out CyvovelScriptExecutionStatus scriptExecutionStatus))
                {
                    return scriptExecutionStatus == CyvovelScriptExecutionStatus.Success;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the script execution actual result
        /// </summary>
        /// <param name="result">script execution results</param>
        /// <returns>script execution actual outcome</returns>
        public IDictionary<string, object> GetScriptExecutionResult(IDictionary<string, object> result)
        {
            // A result is returned only for a successful run, and only when it is a dictionary:
            // the object returned by runCyvovelCode, keyed by variable name.
            if (IsScriptExecutedSuccessfully(result)
                && result.TryGetValue(CyvovelScriptResultVariable, out object res)
                && res != null
                && res is IDictionary<string, object> actualResults)
            {
                return actualResults;
            }

            return null;
        }

        /// <summary>
        /// Gets the script execution error if any
        /// </summary>
        /// <param name="result">script execution results</param>
        /// <returns>script execution error</returns>
        public string GetScriptExecutionError(IDictionary<string, object> result, bool onlyFirstLine = true)
        {
            // A message is read only when the status parses as error, so a successful result never
            // yields one.
            var hasError = result != null 
                && result.TryGetValue(CyvovelScriptStatusVariable, out object status) 
                && status is string executionStatus
                && Enum.TryParse(executionStatus, true, out CyvovelScriptExecutionStatus scriptExecutionStatus)
                && scriptExecutionStatus == CyvovelScriptExecutionStatus.Error;

            var errorKey = GetScriptExecutionStatusKey(CyvovelScriptExecutionStatus.Error);
            var error = hasError 
                && result != null 
                && result.TryGetValue(CyvovelScriptResultVariable, out object res) 
                && res != null
                && res is IDictionary<string, object> dict 
                && dict != null
                && dict.TryGetValue(errorKey, out object err)
                && err is string errorMessage
                && !string.IsNullOrEmpty(errorMessage)
                    ? errorMessage 
                    : null;

            if (!string.IsNullOrEmpty(error))
            {
                if (onlyFirstLine)
                {
                    // Cuts at the first character of Environment.NewLine that is found, so on
                    // Windows either CR or LF ends the line. For example, 'javascript error: x is
                    // not defined' followed by a line break and stack text is cut to 'javascript
                    // error: x is not defined'.
                    var index = error.AsSpan().IndexOfAny(Environment.NewLine.ToCharArray());
                    error = index == -1
                        ? error
                        : error.Substring(0, index);
                }

                // The prefix is removed after the cut, so the example becomes 'x is not defined'.
                // With onlyFirstLine false, it is still removed from the front of the full text.
                error = error.StartsWith(JavaScriptErrorPrefix) 
                    ? error.Substring(JavaScriptErrorPrefix.Length)
                    : error;
            }

            return error;
        }

        /// <summary>
        /// Call after the script has run, with the same dictionary that was passed to
        /// CreateCyvovelScript. Each entry is replaced by the formatted value from the result, and
        /// a variable absent from the result is set to null. Nothing changes when the run failed or
        /// returned no entries.
        /// </summary>
        public void SetCyvovelVariables(IDictionary<string, object> result, IDictionary<string, string> cyvovelVariables)
        {
            if (result != null && result.Any() && cyvovelVariables != null && cyvovelVariables.Any())
            {
                var actualResults = GetScriptExecutionResult(result);
                if (actualResults != null && actualResults.Any())
                { 
                    foreach (var cyvovelVarName in cyvovelVariables.Keys)
                    {
                        // Each result entry is the { val, type } object built by the script's
                        // return statement.
                        cyvovelVariables[cyvovelVarName] = FormatCyvovelVariableValue(actualResults.TryGetValue(cyvovelVarName ?? string.Empty, out object val) ? val : null);
                    }
                }
            }
        }

        #endregion

        #region Private Methods
        private static string GetScriptExecutionStatusKey(CyvovelScriptExecutionStatus val)
        {
            // Lower-cases the enum name, giving 'success' and 'error'.
            return (Enum.GetName<CyvovelScriptExecutionStatus>(val) ?? val.ToString()).ToLower();
        }

        /// <summary>
        /// Turns one { type, val } entry back into JavaScript literal text. It returns null for
        /// null input, a non-dictionary, a missing type or val, a null val, or a type other than
        /// number, boolean, string and object.
        /// </summary>
        private string FormatCyvovelVariableValue(object val)
        {
            if (val == null)
            {
                return null;
            }

            if (val is IDictionary<string, object>)
            {
                var obj = (IDictionary<string, object>)val;
                if (obj.TryGetValue("type", out object type) &&
                    obj.TryGetValue("val", out object objValue) && 
                    objValue != null)
                {
                    // Any non-string collection is written as an array, whatever its type says.
                    // Nested collections recurse as type object and stay unquoted, while each
                    // scalar element is formatted by its own inferred type and then wrapped in
                    // double quotes. For example, [1, "a"] gives ["1","'a'"] and [[1,2],[3]] gives
                    // [["1","2"],["3"]].
                    if (objValue is System.Collections.IEnumerable enumerable && !(objValue is string))
                    {
                        var elements = new List<string>();
                        foreach (var item in enumerable)
                        {
                            string formattedElement;
                            if (item is System.Collections.IEnumerable nestedEnumerable && !(item is string))
                            {
                                var nestedParam = new Dictionary<string, object>
                                {
                                    ["type"] = "object",
                                    ["val"] = nestedEnumerable
                                };
                                formattedElement = FormatCyvovelVariableValue(nestedParam);
                            }
                            else
                            {
                                // Infers the element type from its runtime value. Strings that
                                // parse as a number or boolean are treated as that type, so the
                                // string 5 is formatted as 5 rather than '5' before being quoted.
                                var itemType = item switch
                                {
                                    bool _ => "boolean",
                                    int _ => "number",
                                    float _ => "number",
                                    double _ => "number",
                                    decimal _ => "number",
                                    string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _) => "number",
                                    string s when bool.TryParse(s, out _) => "boolean",
                                    string _ => "string",
                                    _ => "object"
                                };
                                var itemParam = new Dictionary<string, object>
                                {
                                    ["type"] = itemType,
                                    ["val"] = item
                                };
                                formattedElement = $"\"{FormatCyvovelVariableValue(itemParam)}\"";
                            }
                            elements.Add(formattedElement);
                        }
                        return $"[{string.Join(",", elements)}]";
                    }

                    // type holds the JavaScript typeof text from the script, so names such as
                    // undefined or function fall through to null.
                    switch (type.ToString())
                    {
                        case "number":
                            // When DataTypeUtils.IsNumber accepts the value, the number is written
                            // with the invariant culture, using a dot as the decimal separator.
                            // Otherwise the value's own text is used.
                            return DataTypeUtils.IsNumber(objValue, out dynamic number)
                                ? number.ToString(CultureInfo.InvariantCulture)
                                : objValue.ToString();
                        case "boolean":
                            if (DataTypeUtils.IsBoolean(objValue, out bool res))
                            {
                                // bool.ToString gives True or False, which is lower-cased here to
                                // match JavaScript.
                                return res.ToString().ToLower();
                            }
                            else
                            {
                                return objValue.ToString();
                            }
                        case "string":
                            // Force string values to have quotation marks
                            var stringVal = objValue.ToString() ?? string.Empty;
                            // A value already wrapped in apostrophes is kept as is. Otherwise
                            // inner apostrophes are escaped and the whole value is wrapped, so
                            // it's becomes 'it\'s'.
                            if (!(stringVal.StartsWith(Apostrophe) && stringVal.EndsWith(Apostrophe)))
                            {
                                stringVal = $"{Apostrophe}{stringVal.Replace(Apostrophe, BackSlash + Apostrophe)}{Apostrophe}";
                            }

                            return stringVal;
                        case "object":
                            // Other objects are written as JSON text.
                            return JsonSerializer.Serialize(objValue);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a stored variable string into a JavaScript literal for the declaration in
        /// CreateCyvovelScript. Checks run in order: null gives null, text wrapped in [ ] passes
        /// through, then whole numbers, other numbers, booleans, and finally a quoted string. For
        /// example, 42 gives 42, True gives true and abc gives 'abc'.
        /// </summary>
        private static string GetCyvovelVariableValue(string variableValue)
        {
            var result = "null";
            if (variableValue != null)
            {
                if (variableValue.StartsWith('[') && variableValue.EndsWith(']'))
                {
                    // Passed through as written, so parseCyvovelValue in the script receives an
                    // array rather than a string and returns it unchanged.
                    return variableValue;
                }

                if (long.TryParse(variableValue, out var longVal))
                {
                    // long is tried before double so that integers are written without a
                    // fractional part.
                    result = longVal.ToString(CultureInfo.InvariantCulture);
                }
                else if (double.TryParse(variableValue, out var doubleVal))
                {
                    // Written with the invariant culture so the JavaScript literal uses a dot as
                    // the decimal separator.
                    result = doubleVal.ToString(CultureInfo.InvariantCulture);
                }
                else if (bool.TryParse(variableValue, out var boolVal))
                {
                    result = boolVal.ToString().ToLowerInvariant();
                }
                else
                {
                    result = GetCyvovelVariableStringValue(variableValue);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the text as a JavaScript string literal. An existing quote or apostrophe
        /// delimiter is kept at either end, and a missing closing delimiter copies the opening one.
        /// </summary>
        private static string GetCyvovelVariableStringValue(string val)
        {
            if (val == null)
            {
                return "undefined";
            }

            if (val == string.Empty)
            {
                // Empty input becomes an empty JavaScript string literal.
                return "''";
            }

            var startTag = string.Empty;
            var endTag = string.Empty;
            if (!val.StartsWith(Apostrophe) && !val.StartsWith(Quote))
            {
                startTag = Apostrophe;
            }

            if (!val.EndsWith(Apostrophe) && !val.EndsWith(Quote))
            {
                // If an opening apostrophe was added here, the closing character is also an
                // apostrophe. Otherwise it matches the existing opening character, so 'abc becomes
                // 'abc' and "abc becomes "abc".
                endTag = startTag != string.Empty
                    ? startTag
                    : val.StartsWith(Apostrophe)
                        ? Apostrophe
                        : Quote;
            }

            // Inner apostrophes are escaped only when both delimiters were added here, so it's
            // becomes 'it\'s'. Text that brought its own delimiters is left unescaped.
            var result = $"{startTag}{(startTag == Apostrophe && endTag == Apostrophe ? val.Replace(Apostrophe, BackSlash + Apostrophe) : val)}{endTag}";
            // A backslash is placed before each line break so the literal continues across lines
            // in the generated script. When CRLF is present only CRLF pairs are marked; otherwise
            // each LF is.
            if (!string.IsNullOrEmpty(val) && val.Contains(LinuxLineSeparator))
            {
                if (val.Contains(WindowsLineSeparator))
                {
                    result = result.Replace(WindowsLineSeparator, $"{BackSlash}{WindowsLineSeparator}");
                }
                else
                {
                    result = result.Replace(LinuxLineSeparator, $"{BackSlash}{LinuxLineSeparator}");
                }
            }

            return result;
        }

        /// <summary>
        /// Concatenates the top-level helpers placed ahead of runCyvovelCode.
        /// </summary>
        private static string CreateCyvovelUtilityFunctions()
        {
            return $"{CreateWindowErrorFunction()}" +
                $"{CreateCyvovelHttpGetFunction()}" +
                $"{CreateCyvovelHttpPostFunction()}" +
                $"{CreateCyvovelValueParsingFunctions()}";
        }

        private static string CreateWindowErrorFunction()
        {
            // Uncaught errors that escape the try/catch are reported through done in the same
            // status and result shape, with the line number in the message.
            var function = new StringBuilder($"window.onerror = function(msg, url, line) {{{Environment.NewLine}");
            var error = GetScriptExecutionStatusKey(CyvovelScriptExecutionStatus.Error);
            function.AppendLine($"\tvar errorMessage = 'Error at line ' + line + ': ' + msg;");
            function.AppendLine($"{Tab}done({{ '{CyvovelScriptStatusVariable}': '{error}', '{CyvovelScriptResultVariable}': {{ '{error}': errorMessage }} }})");
            function.AppendLine($"}}{Environment.NewLine}");
            return function.ToString();
        }

        private static string CreateCyvovelValueParsingFunctions()
        {
            var sb = new StringBuilder();

            // Strings that hold JSON arrays become arrays. Any other value, or a string that is
            // not valid JSON or not an array, comes back unchanged, so '5' stays a string.
            sb.AppendLine("function parseCyvovelValue(value) {");
            sb.AppendLine("\tif (typeof value !== 'string') {");
            sb.AppendLine("\t\treturn value;");
            sb.AppendLine("\t}");
            sb.AppendLine();
            sb.AppendLine("\ttry {");
            sb.AppendLine("\t\tvar parsed = JSON.parse(value);");
            sb.AppendLine("\t\tif (Array.isArray(parsed)) {");
            sb.AppendLine("\t\t\treturn parsed;");
            sb.AppendLine("\t\t}");
            sb.AppendLine("\t} catch (e) { }");
            sb.AppendLine();
            sb.AppendLine("\treturn value;");
            sb.AppendLine("}");
            sb.AppendLine();
            // Reports 'matrix' when the first element is itself an array, 'array' for other arrays
            // including an empty one, and typeof otherwise.
            sb.AppendLine("function cyvovelTypeOf(value) {");
            sb.AppendLine("\tif (Array.isArray(value)) {");
            sb.AppendLine("\t\treturn Array.isArray(value[0]) ? 'matrix' : 'array';");
            sb.AppendLine("\t}");
            sb.AppendLine("\treturn typeof value;");
            sb.AppendLine("}");
            sb.AppendLine();
            // These accessors take 1-based positions, so matrixGet(m, 1, 1) reads m[0][0].
            // Rewritten user code calls them in place of bracket indexing.
            sb.AppendLine("function matrixGet(matrix, row, col) {");
            sb.AppendLine("\treturn matrix[row - 1][col - 1]; // 1-based indexing");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("function matrixSet(matrix, row, col, value) {");
            sb.AppendLine("\tmatrix[row - 1][col - 1] = value; // 1-based indexing");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("function arrayGet(array, index) {");
            sb.AppendLine("\treturn array[index - 1]; // 1-based indexing");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("function arraySet(array, index, value) {");
            sb.AppendLine("\tarray[index - 1] = value; // 1-based indexing");
            sb.AppendLine("}");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Rewrites bracket indexing on cyvovelVars names into the 1-based helpers. Set patterns
        /// run before get patterns so an assignment target becomes a set call rather than a read.
        /// Later passes still rewrite reads inside earlier results, so cyvovelVars_m[1,1] =
        /// cyvovelVars_a[2]; becomes matrixSet(cyvovelVars_m,1,1,arrayGet(cyvovelVars_a,2));.
        /// </summary>
        private static string RewriteMatrixAccess(string userScript)
        {
            if (string.IsNullOrWhiteSpace(userScript))
            {
                return userScript;
            }

            userScript = Regex.Replace(
                userScript,
                @"(\w+)\s*\[\s*([^\[\],]+)\s*,\s*([^\[\],]+)\s*\]\s*=\s*([^;]+)",
                match =>
                {
                    var varName = match.Groups[1].Value;

                    // Names without the cyvovelVars prefix are returned unchanged, so ordinary
                    // JavaScript arrays keep their zero-based indexing.
                    if (!varName.StartsWith(CyvovelVarsPrefix, StringComparison.Ordinal))
                    {
                        return match.Value;
                    }

                    var row = match.Groups[2].Value.Trim();
                    var col = match.Groups[3].Value.Trim();
                    var valueExpr = match.Groups[4].Value.Trim();

                    return $"matrixSet({varName},{row},{col},{valueExpr})";
                });

            // Handles two-index reads left after the set pass, so cyvovelVars_m[2,3] becomes
            // matrixGet(cyvovelVars_m,2,3).
            userScript = Regex.Replace(
                userScript,
                @"(\w+)\s*\[\s*([^\[\],]+)\s*,\s*([^\[\],]+)\s*\]",
                match =>
                {
                    var varName = match.Groups[1].Value;

                    if (!varName.StartsWith(CyvovelVarsPrefix, StringComparison.Ordinal))
                    {
                        return match.Value;
                    }

                    var row = match.Groups[2].Value.Trim();
                    var col = match.Groups[3].Value.Trim();

                    return $"matrixGet({varName},{row},{col})";
                });

            // Handles one-index writes. Two-index forms were already rewritten, and any that were
            // skipped contain a comma, which this pattern excludes.
            userScript = Regex.Replace(
                userScript,
                @"(\w+)\s*\[\s*([^\[\],]+)\s*\]\s*=\s*([^;]+)",
                match =>
                {
                    var varName = match.Groups[1].Value;

                    if (!varName.StartsWith(CyvovelVarsPrefix, StringComparison.Ordinal))
                    {
                        return match.Value;
                    }

                    var index = match.Groups[2].Value.Trim();
                    var valueExpr = match.Groups[3].Value.Trim();

                    return $"arraySet({varName},{index},{valueExpr})";
                });

            // Handles one-index reads, so cyvovelVars_a[i + 1] becomes arrayGet(cyvovelVars_a,i +
            // 1).
            userScript = Regex.Replace(
                userScript,
                @"(\w+)\s*\[\s*([^\[\],]+)\s*\]",
                match =>
                {
                    var varName = match.Groups[1].Value;

                    if (!varName.StartsWith(CyvovelVarsPrefix, StringComparison.Ordinal))
                    {
                        return match.Value;
                    }

                    var index = match.Groups[2].Value.Trim();

                    return $"arrayGet({varName},{index})";
                });

            return userScript;
        }

        private static string CreateCyvovelHttpGetFunction()
        {
            var httpGet = new StringBuilder($"function httpGet(url) {{{Environment.NewLine}");
            httpGet.AppendLine("\ttry {");
            httpGet.AppendLine("\t\tvar request = new XMLHttpRequest();");
            // The third argument false makes the request synchronous, so httpGet returns the body
            // directly to the user's code.
            httpGet.AppendLine("\t\trequest.open('GET', url, false);");
            httpGet.AppendLine("\t\trequest.send();");
            // A status other than 200, or a failure in send, is logged to the console, and the
            // function then returns null instead of throwing.
            httpGet.AppendLine("\t\tif (request.status !== 200) {");
            httpGet.AppendLine("\t\t\tthrow new Error('HTTP status code: ' + request.status);");
            httpGet.AppendLine("\t\t}");
            httpGet.AppendLine("\t\treturn request.responseText;");
            httpGet.AppendLine("\t}");
            httpGet.AppendLine("\tcatch(err) {");
            httpGet.AppendLine("\t\tconsole.log('Error getting data from \\'' + url + '\\':', err);");
            httpGet.AppendLine("\t}");
            httpGet.AppendLine("\treturn null;");
            httpGet.AppendLine($"}}{Environment.NewLine}");
            return httpGet.ToString();
        }

        private static string CreateCyvovelHttpPostFunction()
        {
            var httpPost = new StringBuilder($"function httpPost(url, data) {{{Environment.NewLine}");
            httpPost.AppendLine("\ttry {");
            httpPost.AppendLine("\t\tvar request = new XMLHttpRequest();");
            httpPost.AppendLine("\t\trequest.open('POST', url, false);");
            // data is sent as given, labelled as a form-encoded body.
            httpPost.AppendLine("\t\trequest.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');");
            httpPost.AppendLine("\t\trequest.send(data);");
            // As in httpGet, a status other than 200 or a send failure is logged and the function
            // returns null.
            httpPost.AppendLine("\t\tif (request.status !== 200) {");
            httpPost.AppendLine("\t\t\tthrow new Error('HTTP status code: ' + request.status);");
            httpPost.AppendLine("\t\t}");
            httpPost.AppendLine("\t\treturn request.responseText;");
            httpPost.AppendLine("\t}");
            httpPost.AppendLine("\tcatch(err) {");
            httpPost.AppendLine("\t\tconsole.log('Error posting data to \\'' + url + '\\':', err);");
            httpPost.AppendLine("\t}");
            httpPost.AppendLine("\treturn null;");
            httpPost.AppendLine($"}}{Environment.NewLine}");
            return httpPost.ToString();
        }

        #endregion
    }
}
