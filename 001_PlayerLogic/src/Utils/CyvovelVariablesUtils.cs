/*
 * Converts variables between their stored string form and typed C# values held in an
 * ExpandoObject. ToDynamic parses each string with TryGetValue and falls back to ProcessArray for
 * bracketed JSON. This yields strings, booleans, longs, doubles, object[] or object[][].
 * ToDictionary goes the other way through FormatClientValue, writing strings wrapped in
 * apostrophes and arrays as JSON text.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using System.Text.Json;
using System.Linq;
using System.Globalization;

namespace PlayerLogic.Utils
{
    public static class CyvovelVariablesUtils
    {
        private const char Apostrophe = '\'';
        private const char Backslash = '\\';
        private const char ArrayStartTag = '[';
        private const char ArrayEndTag = ']';

        /// <summary>
        /// Converts the specific dictionary to dynamic object 
        /// </summary>
        /// <param name="dictionary">dictionary</param>
        /// <returns>dynamic object</returns>
        public static dynamic ToDynamic(IDictionary<string, string> dictionary)
        {
            // A null or empty dictionary gives an object with no members.
            var result = new ExpandoObject();

            if (dictionary != null && dictionary.Count > 0)
            {
                foreach (var item in dictionary)
                {
                    ((IDictionary<string, object>)result).TryAdd(item.Key, ConvertToCSharpValue(item.Value));
                }
            }

            return result;
        }

        /// <summary>
        /// Converts the specific dynamic object to list of key-value pairs
        /// </summary>
        /// <param name="expando">dynamic object</param>
        /// <returns>list of key-value pairs</returns>
        public static IDictionary<string, string> ToDictionary(dynamic expando)
        {
            // Returns null, not an empty dictionary, when the input is not dictionary-backed or
            // has no members.
            IDictionary<string, string> result = null;

            if (expando is IDictionary<string, object> expandoDictionary && expandoDictionary.Count > 0)
            {
                result = new Dictionary<string, string>();

                foreach (var val in expandoDictionary) 
                {
                    var value = FormatClientValue(val.Value);
                    result.Add(val.Key, value);
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Converts variable value from string to its original C# type
        /// </summary>
        /// <param name="input">value</param>
        /// <returns>converted value</returns>
        private static object ConvertToCSharpValue(string input)
        {
            // Quoted strings, booleans and numbers are converted here. Blank input also counts as
            // handled and is returned as is.
            if (TryGetValue(input, out var output))
            {
                return output;
            }

            // Only text that is not a scalar is tried as a JSON array. Malformed JSON between the
            // brackets makes JsonDocument.Parse throw.
            if (!string.IsNullOrWhiteSpace(input) && input.StartsWith(ArrayStartTag) && input.EndsWith(ArrayEndTag) && input.Length >= 2)
            {
                return ProcessArray(input);
            }

            return input;
        }

        /// <summary>
        /// Formats the cyvovel variable value for the client 
        /// The value is formatted to a valid JavaScript value
        /// Strings are returned with apostrophe characters!
        /// </summary>
        /// <param name="val">value</param>
        /// <returns>formatted value</returns> 
        private static string FormatClientValue(object val)
        {
            // Strings return their quoted text directly. Everything else, including arrays,
            // numbers and booleans, goes through JSON serialization, so 5L gives 5 and true gives
            // true.
            var jsonSerialize = true;

            if (val == null)
            {
                return null;
            }

            // Array elements are rewritten in place, so the caller's arrays hold the quoted
            // strings afterwards. For example, object[] {1L, "a"} becomes {1L, "'a'"} before
            // serialization.
            if (val is object[][] bidimensionalArray)
            {
                for (var i = 0; i < bidimensionalArray.Length; i++)
                {
                    for(var j = 0; j < bidimensionalArray[i].Length; j++)
                    {
                        bidimensionalArray[i][j] = FormatValue(bidimensionalArray[i][j]);
                    }
                }
            }
            else if (val is object[] unidimensionalArray)
            {
                for (var i = 0; i < unidimensionalArray.Length; i++)
                {
                    unidimensionalArray[i] = FormatValue(unidimensionalArray[i]);
                }
            }
            else if (val is string)
            {
                val = FormatValue(val);
                jsonSerialize = false;
            }

            if (!jsonSerialize) 
            {
                return val?.ToString();
            }

            return JsonSerializer.Serialize(val);
        }

        /// <summary>
        /// Formats and prepares an array for the client side
        /// </summary>
        /// <param name="jsonString">raw JSON string in format [[1,2],[2,3]]</param>
        /// <returns>formatted array</returns>
        public static object ProcessArray(string jsonString)
        {
            // The shape is chosen from the first element alone: an array there means a matrix,
            // anything else a flat array. An empty array gives an empty object[], and a non-array
            // root gives null. The chosen method parses the text again, so [[1,2],[3,4]] gives an
            // object[][] of longs.
            using var doc = JsonDocument.Parse(jsonString);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var enumerator = root.EnumerateArray();

            if (!enumerator.MoveNext())
            {
                return Array.Empty<object>();
            }

            var firstElement = enumerator.Current;

            if (firstElement.ValueKind == JsonValueKind.Array)
            {
                return ProcessBidimensionalArray(jsonString);
            }

            return ProcessUnidimensionalArray(jsonString);
        }

        private static object ProcessBidimensionalArray(string jsonString)
        {
            // Every element must be an array at this point; deserializing to JsonElement[][] fails
            // otherwise.
            var arrayOfUnidimensionalArrays = JsonSerializer.Deserialize<JsonElement[][]>(jsonString);

            if (arrayOfUnidimensionalArrays == null || arrayOfUnidimensionalArrays.Length == 0)
            {
                return Array.Empty<object[]>();
            }

            var result = new object[arrayOfUnidimensionalArrays.Length][];

            for (int i = 0; i < arrayOfUnidimensionalArrays.Length; i++)
            {
                var jsonItem = arrayOfUnidimensionalArrays[i];
                result[i] = new object[jsonItem.Length];

                for (int j = 0; j < jsonItem.Length; j++)
                {
                    result[i][j] = GetArrayItemValue(jsonItem[j]);
                }
            }

            return result;
        }

        public static object ProcessUnidimensionalArray(string jsonString)
        {
            var jsonArray = JsonSerializer.Deserialize<JsonElement[]>(jsonString);

            if (jsonArray == null || jsonArray.Length == 0)
            {
                return Array.Empty<object>();
            }

            var result = new object[jsonArray.Length];

            for (var i = 0; i < jsonArray.Length; i++)
            {
                result[i] = GetArrayItemValue(jsonArray[i]);
            }

            return result;
        }

        /// <summary>
        /// Whole numbers become long and other numbers double. Strings go through TryGetValue
        /// again, so 'x' loses its apostrophes and "5" becomes 5. JSON null, objects and nested
        /// arrays become null.
        /// </summary>
        private static object GetArrayItemValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    if (element.TryGetInt64(out long l))
                    {
                        return l;
                    }
                    else
                    {
                        return element.GetDouble();
                    }
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.String:
                    var strValue = element.GetString();
                    // The return value is ignored because TryGetValue always sets its output, to
                    // the raw string when nothing matched.
                    TryGetValue(strValue, out var secondCheckValue);
                    return secondCheckValue;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Checks run in order: apostrophe-quoted string, boolean, whole number, then decimal. The
        /// output is the raw input when none matches, and blank input returns true unchanged.
        /// </summary>
        private static bool TryGetValue(string input, out object result)
        {
            result = input;

            if (string.IsNullOrWhiteSpace(input))
            {
                return true;
            }

            // Object is a string with quotation marks
            if (input.StartsWith(Apostrophe) && input.EndsWith(Apostrophe) && input.Length >= 2)
            {
                // remove the surrounding apostrophes
                var formattedInput = input.Substring(1, input.Length - 2);

                // for a value 'ABC \' DEF' the output would be ABC ' DEF
                result = formattedInput.Replace($"{Backslash}{Apostrophe}", Apostrophe.ToString());
                return true;
            }
            // Boolean values - e.g. true, false 
            else if (bool.TryParse(input, out var boolVal))
            {
                result = boolVal;
                return true;
            }
            // Integers - e.g. 12, 1223, 32 
            else if (long.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longVal))
            {
                result = longVal;
                return true;
            }
            // Decimal numbers - e.g. 446.06, -0.5 
            else if (double.TryParse(input, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var doubleVal))
            {
                result = doubleVal;
                return true;
            }

            result = input;
            return false;
        }
        /// <summary>
        /// Wraps strings in apostrophes, escaping inner ones, unless they are already wrapped;
        /// other values pass through unchanged. For example, it's becomes 'it\'s'.
        /// </summary>
        private static object FormatValue(object val)
        {
            object result = val;
            if (result is string strVal)
            {
                if (!(strVal.StartsWith(Apostrophe) && strVal.EndsWith(Apostrophe)))
                {
                    var escaped = strVal.Replace(Apostrophe.ToString(), $"{Backslash}{Apostrophe}");
                    result = $"{Apostrophe}{escaped}{Apostrophe}";
                }
            }

            return result;
        }
    }
}
