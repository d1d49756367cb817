/*
 * Runs one HTTP call described by ApiCallCommandParams and turns the response into an instruction
 * result. Execute validates the parameters. ExecuteApiRequest then picks a per-verb helper, sends
 * the request through the injected IHttpClientWrapper, and reads back status, media type and body.
 * CheckResponseType settles which media type the body is treated as, and ExtractParameterValues
 * copies values out of a successful body into the variable dictionary given to the constructor.
 * Instructions whose id ends in "test" skip extraction and return the whole response serialized as
 * JSON instead. Cancellation is checked between steps and rethrown, while other failures become
 * error results.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;
using Cyvovel.Infra;
using Cyvovel.Infra.Data.Enums;
using Cyvovel.Infra.Log;
using Cyvovel.Infra.Utils;
using Cyvovel.Infra.Utils.Http;
using TelraVan.Player;
using PlayerLogic.WebPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static Cyvovel.Infra.Utils.Task.TaskUtils;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// API call command that executes an HTTP API call and returns the result
    /// </summary>
    public class ApiCallCommand : BaseCommand
    {
        private readonly IHttpClientWrapper _httpClientWrapper;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by all instances; camelCase property names and no indentation shape the JSON that
        /// test requests place in ActualXpath.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None, ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        private readonly bool _isTestRequest;

        public ApiCallCommand(
            IHttpClientWrapper httpClientWrapper, string instructionId, IDictionary<string, string> cyvovelVariables) :
            base(cyvovelVariables)
        {
            _httpClientWrapper = httpClientWrapper;
            // Case-insensitive suffix check, so ids such as "ApiTest" or "step-TEST" both switch
            // on test mode; a null instructionId throws here.
            _isTestRequest = instructionId.EndsWith("test", StringComparison.OrdinalIgnoreCase);
        }

        public override async Task<InstructionExecutePluginResult> Execute(
            CommandParams commandParams, CancellationToken token)
        {
            // Any other CommandParams subtype, or null, gets an error result instead of an
            // exception.
            if (commandParams is not ApiCallCommandParams apiCallCommandParams)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                                                      "Invalid API call command parameters", ErrorCodes.ApiCallError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            // Problems the params object collected are reported with its own message, before any
            // network traffic.
            if (apiCallCommandParams.HasInvalidParameters)
            {
                return InstructionExecutePluginResult.BuildErrorResult(
                                                      apiCallCommandParams.ErrorMessage, ErrorCodes.ApiCallError);
            }

            TokenUtils.ThrowIfCancellationRequested(token);
            try
            {
                var (result, responseStatusCode, responseType) =
                    await ExecuteApiRequest(apiCallCommandParams, token);
                // The status is cast to int so it logs as a number such as 404 rather than the
                // enum name, and the full body is logged with it.
                Logger.Info(
                            LogCyvovelContext.Runner,
                            $"API call - Status Code: {(int)responseStatusCode} Response:{Environment.NewLine}{result}");
                TokenUtils.ThrowIfCancellationRequested(token);
                // Must run before both the test branch and extraction, because extraction chooses
                // JSON or raw handling from the corrected type; e.g. a 200 labeled
                // application/json whose body is not valid JSON becomes text/plain and is stored
                // whole.
                responseType = CheckResponseType(responseStatusCode, responseType, result);
                TokenUtils.ThrowIfCancellationRequested(token);
                // Test mode returns Passed whatever the status code, so a 500 still passes;
                // status, type and body travel in ActualXpath and no variables are written.
                if (_isTestRequest)
                {
                    var apiCallResult = new ApiCallResult(responseStatusCode, responseType, result);
                    TokenUtils.ThrowIfCancellationRequested(token);
                    return new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                    {
                        ActualXpath = JsonConvert.SerializeObject(apiCallResult, SerializerSettings)
                    };
                }

                if (IsSuccessStatusCode(responseStatusCode))
                {
                    // When the constructor received a dictionary, values are written into that
                    // same instance; otherwise they go into a fresh one.
                    var variables = CyvovelVariables ?? new Dictionary<string, string>();
                    if (ExtractParameterValues(
                            result, responseType, apiCallCommandParams.ApiResponseParameters, variables,
                            out string errorMessage))
                    {
                        TokenUtils.ThrowIfCancellationRequested(token);
                        return new InstructionExecutePluginResult(InstructionRunStatus.Passed)
                        {
                            CyvovelVariables = variables is { Count: > 0 } ? variables : null
                        };
                    }

                    // Extraction failures are reported under ApiCallResponseParsingError, with the
                    // message naming the parameter whose path could not be read.
                    return InstructionExecutePluginResult.BuildErrorResult(
                                                          errorMessage ?? "Error parsing JSON data",
                                                          ErrorCodes.ApiCallResponseParsingError);
                }

                // For non-2xx responses the body, when present, goes into the back trace so the
                // server's error text is kept; e.g. a 404 gives "Error executing API call command
                // - Status Code: 404".
                string[] backTrace =
                    string.IsNullOrEmpty(result) ? null : [result];
                return InstructionExecutePluginResult.BuildErrorResult(
                                                      $"Error executing API call command - Status Code: {(int)responseStatusCode}",
                                                      ErrorCodes.ApiCallResponseParsingError, backTrace);
            }
            catch (Exception e)
            {
                // Cancellation is rethrown so the caller sees it as cancellation rather than a
                // failed step; every other exception, including the unsupported-method exception
                // from ExecuteApiRequest, is logged and becomes a generic error result.
                if (IsExecutionCancelled(e))
                {
                    throw;
                }

                Logger.Error(e, LogCyvovelContext.Runner, "Error executing API call command");
                return InstructionExecutePluginResult.BuildErrorResult(
                                                      "Error executing API call command",
                                                      ErrorCodes.ApiCallResponseParsingError);
            }
        }

        /// <summary>
        /// Sends the request and returns (body, status, media type). The response is disposed when
        /// the method returns, after its body has been read to a string. If the wrapper returns
        /// null, the result is (null, 500, empty), so Execute takes its non-success path.
        /// </summary>
        private async Task<(string, HttpStatusCode, string)> ExecuteApiRequest(
            ApiCallCommandParams cmdParams, CancellationToken token)
        {
            var responseType = string.Empty;
            var responseStatusCode = HttpStatusCode.InternalServerError;
            // Matching is exact against HttpMethod names such as "GET" and "POST", so "get" or
            // "HEAD" reaches the default arm and throws.
            using var response = cmdParams.ApiHttpMethod switch
            {
                var method when method == HttpMethod.Get.ToString() => await ExecuteGetApiRequest(cmdParams, token),
                var method when method == HttpMethod.Post.ToString() => await ExecutePostApiRequest(cmdParams, token),
                var method when method == HttpMethod.Put.ToString() => await ExecutePutApiRequest(cmdParams, token),
                var method when method == HttpMethod.Patch.ToString() => await ExecutePatchApiRequest(cmdParams, token),
                var method when method == HttpMethod.Delete.ToString() => await ExecuteDeleteApiRequest(cmdParams, token),
                _ => throw new Exception(cmdParams.ApiHttpMethod + " is not supported for API call command")
            };
            TokenUtils.ThrowIfCancellationRequested(token);
            if (response != null)
            {
                responseStatusCode = response.StatusCode;
                // Missing content or a missing Content-Type yields an empty type, which
                // CheckResponseType later turns into text/plain.
                responseType = response.Content?.Headers?.ContentType?.MediaType ?? string.Empty;
                var apiResponse = response.Content != null
                                      ? await response.Content.ReadAsStringAsync(token)
                                      : string.Empty;
                TokenUtils.ThrowIfCancellationRequested(token);
                return (apiResponse, responseStatusCode, responseType);
            }

            return (null, responseStatusCode, responseType);
        }

        /// <summary>
        /// GET, like DELETE below, sends only URL and headers; no body fields are read.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteGetApiRequest(
            ApiCallCommandParams cmdParams, CancellationToken token)
        {
            var response = await _httpClientWrapper.GetAsync(
                                   cmdParams.ApiUrl, cmdParams.ApiHeaders, token);
            return response;
        }

        private async Task<HttpResponseMessage> ExecutePostApiRequest(
            ApiCallCommandParams cmdParams, CancellationToken token)
        {
            // Form encodings send ApiBodyPairs; every other body type, None included, sends
            // ApiBody unchanged as raw data. PUT and PATCH below make the same choice with their
            // own verb.
            var response = cmdParams.BodyType switch
            {
                ApiBodyTypes.FormUrlEncoded =>
                    await _httpClientWrapper.SendFormUrlEncodedDataAsync(
                        HttpMethod.Post, cmdParams.ApiUrl, cmdParams.ApiBodyPairs, cmdParams.ApiHeaders, token),
                ApiBodyTypes.MultipartFormData =>
                    await _httpClientWrapper.SendMultipartFormDataAsync(
                        HttpMethod.Post, cmdParams.ApiUrl, cmdParams.ApiBodyPairs, cmdParams.ApiHeaders, token),
                _ => await _httpClientWrapper.SendRawDataAsync(
                         HttpMethod.Post, cmdParams.ApiUrl, cmdParams.ApiBody, cmdParams.ApiHeaders, token),
            };

            return response;
        }

        private async Task<HttpResponseMessage> ExecutePutApiRequest(
            ApiCallCommandParams cmdParams, CancellationToken token)
        {
            var response = cmdParams.BodyType switch
            {
                ApiBodyTypes.FormUrlEncoded =>
                    await _httpClientWrapper.SendFormUrlEncodedDataAsync(
                        HttpMethod.Put, cmdParams.ApiUrl, cmdParams.ApiBodyPairs, cmdParams.ApiHeaders, token),
                ApiBodyTypes.MultipartFormData =>
                    await _httpClientWrapper.SendMultipartFormDataAsync(
                        HttpMethod.Put, cmdParams.ApiUrl, cmdParams.ApiBodyPairs, cmdParams.ApiHeaders, token),
                _ => await _httpClientWrapper.SendRawDataAsync(
                         HttpMethod.Put, cmdParams.ApiUrl, cmdParams.ApiBody, cmdParams.ApiHeaders, token),
            };

            return response;
        }

        private async Task<HttpResponseMessage> ExecutePatchApiRequest(
            ApiCallCommandParams cmdParams, CancellationToken token)
        {
            var response = cmdParams.BodyType switch
            {
                ApiBodyTypes.FormUrlEncoded =>
                    await _httpClientWrapper.SendFormUrlEncodedDataAsync(
                        HttpMethod.Patch, cmdParams.ApiUrl, cmdParams.ApiBodyPairs, cmdParams.ApiHeaders, token),
                ApiBodyTypes.MultipartFormData =>
                    await _httpClientWrapper.SendMultipartFormDataAsync(
                        HttpMethod.Patch, cmdParams.ApiUrl, cmdParams.ApiBodyPairs, cmdParams.ApiHeaders, token),
                _ => await _httpClientWrapper.SendRawDataAsync(
                         HttpMethod.Patch, cmdParams.ApiUrl, cmdParams.ApiBody, cmdParams.ApiHeaders, token),
            };

            return response;
        }

        private async Task<HttpResponseMessage> ExecuteDeleteApiRequest(
            ApiCallCommandParams cmdParams, CancellationToken token)
        {
            var response = await _httpClientWrapper.DeleteAsync(
                                    cmdParams.ApiUrl, cmdParams.ApiHeaders, token);
            return response;
        }

        /// <summary>
        /// Inclusive 2xx range: 200 and 299 count as success, 199 and 300 do not.
        /// </summary>
        private static bool IsSuccessStatusCode(HttpStatusCode httpStatusCode)
        {
            return (int)httpStatusCode is >= 200 and <= 299;
        }

        /// <summary>
        /// An empty header type becomes text/plain. A JSON type is kept on a 2xx response only if
        /// the body parses as JSON; e.g. a 200 with "application/json" and body "OK" gives
        /// text/plain. On non-2xx responses a JSON type is returned unchecked.
        /// </summary>
        private static string CheckResponseType(
            HttpStatusCode responseStatusCode, string responseType, string result)
        {
            var realResponseType = !string.IsNullOrEmpty(responseType)
                                       ? responseType
                                       : "text/plain";

            if (responseType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) &&
                IsSuccessStatusCode(responseStatusCode))
            {
                realResponseType = ! string.IsNullOrEmpty(result) && result.IsValidJson()
                                       ? responseType
                                       : "text/plain";
            }

            return realResponseType;
        }

        /// <summary>
        /// Writes response values into cyvovelVariables keyed by parameter name and returns false
        /// only when a JSON path cannot be read. When the body is empty or there are no response
        /// parameters, nothing is written and true is returned.
        /// </summary>
        private static bool ExtractParameterValues(
            string result, string responseType, IDictionary<string, string> responseParameters,
            IDictionary<string, string> cyvovelVariables, out string errorMessage)
        {
            bool extractedResponseParametersSuccessFully = true;
            errorMessage = null;
            if (! string.IsNullOrEmpty(result) && responseParameters?.Any() == true)
            {
                if (responseType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // Each distinct path is looked up once; e.g. parameters A and B both mapped to
                    // path p give one entry p, which TryGetNodeValues fills in place before it is
                    // copied to both A and B.
                    var jsonElementsPaths = responseParameters.Values.Distinct()
                                                              .ToDictionary(
                                                                    val => val, _ => string.Empty);
                    if (result.TryGetNodeValues(jsonElementsPaths, out errorMessage, out string nodePath))
                    {
                        foreach (var parameterName in responseParameters.Keys)
                        {
                            cyvovelVariables[parameterName] = jsonElementsPaths[responseParameters[parameterName]];
                        }
                    }
                    else
                    {
                        // nodePath names the path that failed; the first parameter using it is
                        // named in the message, which replaces the helper's own message.
                        var parameterName =
                            responseParameters.Keys.FirstOrDefault(k => responseParameters[k] == nodePath);
                        errorMessage = string.IsNullOrEmpty(parameterName)
                                           ? "Error getting values for parameters"
                                           : $"Error getting value for parameter {{{parameterName}}}";
                        extractedResponseParametersSuccessFully = false;
                    }
                }
                else
                {
                    // For a non-JSON body the whole text goes to the first parameter name in the
                    // dictionary's enumeration order, and any other parameters are left unset.
                    cyvovelVariables[responseParameters.Keys.First()] = result;
                }
            }

            return extractedResponseParametersSuccessFully;
        }
    }
}
