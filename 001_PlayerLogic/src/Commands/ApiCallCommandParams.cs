/*
 * Holds the settings of one API call instruction and derives its headers, form fields and response
 * parameters from script variables named with fixed prefixes. Each derived property rescans
 * Variables on every read, strips the prefix from matching names and reads values through
 * GetVariableValue. A property returns null when no variable matches. ApiCallCommand reads these
 * properties when it sends the request and when it extracts response values.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerLogic.Commands
{
    public class ApiCallCommandParams : CommandParams
    {
        private const string ApiHeaderPrefix = "ApiHeader";
        private const string ApiBodyKeyPrefix = "ApiBody";
        private const string ApiBodyTypeKey = "ApiBodyType";
        private const string ApiResponseParameterPrefix = "ApiResponseParameter";

        public string ApiUrl { get; set; } = string.Empty;
        public string ApiHttpMethod { get; set; } = string.Empty;
        public string ApiBodyType { get; set; } = string.Empty;
        public string ApiBody { get; set; } = string.Empty;

        public ApiCallCommandParams(
            IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(
            playParameters, variables)
        {
        }

        public ApiBodyTypes BodyType
        {
            get
            {
                // Case-insensitive; an empty or unknown name gives None, which ApiCallCommand
                // sends as raw ApiBody.
                return ApiBodyType.ToLower() switch
                {
                    "raw" => ApiBodyTypes.Raw,
                    "x-www-form-urlencoded" => ApiBodyTypes.FormUrlEncoded,
                    "form-data" => ApiBodyTypes.MultipartFormData,
                    _ => ApiBodyTypes.None
                };
            }
        }

        public IDictionary<string, string> ApiHeaders
        {
            get
            {
                var apiHeaderKeys =
                    Variables?.Keys.Where(key => key.StartsWith(ApiHeaderPrefix))?.ToArray();
                if (apiHeaderKeys is not { Length: > 0 })
                {
                    return null;
                }

                var headers = new Dictionary<string, string>();
                foreach (var headerKey in apiHeaderKeys)
                {
                    // Replace strips every occurrence of the prefix, not just the leading one;
                    // e.g. "ApiHeaderAccept" becomes header "Accept".
                    headers[headerKey.Replace(ApiHeaderPrefix, string.Empty)] =
                        GetVariableValue<string>(headerKey);
                }

                // Added only when at least one header variable exists; Add throws if a variable
                // has already produced a "UsingSensitiveData" header.
                headers.Add("UsingSensitiveData", UsingSensitiveData.ToString());
                return headers;
            }
        }

        public IDictionary<string, string> ApiBodyPairs
        {
            get
            {
                // The length check drops a variable named exactly "ApiBody", which is the raw
                // body, and the explicit check drops "ApiBodyType"; e.g. "ApiBodyuser" becomes
                // field "user".
                var apiBodyKeys = Variables?.Keys.Where(
                    key => key.StartsWith(ApiBodyKeyPrefix) && key.Length > ApiBodyKeyPrefix.Length &&
                           key != ApiBodyTypeKey).ToArray();
                if (apiBodyKeys is not { Length: > 0 })
                {
                    return null;
                }

                var bodyPairs = new Dictionary<string, string>();
                foreach (var bodyKey in apiBodyKeys)
                {
                    bodyPairs[bodyKey.Replace(ApiBodyKeyPrefix, string.Empty)] = GetVariableValue<string>(bodyKey);
                }

                return bodyPairs;
            }
        }

        public IDictionary<string, string> ApiResponseParameters
        {
            get
            {
                var apiResponseParameterKeys =
                    Variables?.Keys.Where(key => key.StartsWith(ApiResponseParameterPrefix))?.ToArray();
                if (apiResponseParameterKeys is not { Length: > 0 })
                {
                    return null;
                }

                var responseParameters = new Dictionary<string, string>();
                foreach (var parameterKey in apiResponseParameterKeys)
                {
                    // Maps each parameter name to its variable's value, which ApiCallCommand looks
                    // up as a JSON path; e.g. "ApiResponseParameterToken" becomes key "Token".
                    responseParameters[parameterKey.Replace(ApiResponseParameterPrefix, string.Empty)] =
                        GetVariableValue<string>(parameterKey);
                }

                return responseParameters;
            }
        }

        /// <summary>
        /// Any exception from the lookup or from Convert.ChangeType is swallowed, so a missing or
        /// unconvertible value, like a null Variables, yields default (null for string).
        /// </summary>
        private T GetVariableValue<T>(string key)
        {
            if (Variables != null)
            {
                try
                {
                    return (T)Convert.ChangeType(Variables[key], typeof(T));
                }
                catch
                {
                }
            }

            return default;
        }
    }
}
