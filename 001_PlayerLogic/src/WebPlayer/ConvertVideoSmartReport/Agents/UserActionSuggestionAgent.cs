/*
 * Asks the AI prompt service how the user could resolve a failed step — an ambiguous match, a
 * missing element, or an action that produced no commands — and returns the answer as
 * UserInterventionOptions. SuggestionRequest carries the inputs: reason code, failing action,
 * error detail, candidate descriptions, ARIA snapshot, optional base64 screenshot and a
 * millisecond timeout. RunAsync prepares a fallback first, sends the request through AskAsync and
 * BuildPayload, isolates a JSON object with ExtractJson and deserializes it. ExtractJson uses the
 * same three-stage extraction as UserActionConverterAgent.
 */
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Agents
{
    /// <summary>
    /// Init-only inputs for one suggestion call. String properties default to empty and Candidates
    /// to an empty array, unless a caller sets them to null.
    /// </summary>
    public class SuggestionRequest
    {
        public SuggestionReasonCode ReasonCode { get; init; }

        /// <summary>
        /// Passed straight through as timeoutMilliseconds, with no unit conversion.
        /// </summary>
        public int TimeoutMs { get; init; }
        public string UserAction { get; init; } = string.Empty;

        public string ErrorDetail { get; init; } = string.Empty;

        /// <summary>
        /// Listed in the payload only when non-null and non-empty.
        /// </summary>
        public IReadOnlyList<string> Candidates { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Full current ARIA snapshot at the failing step.
        /// </summary>
        public string Snapshot { get; init; } = string.Empty;

        /// <summary>
        /// Screenshot of the visible viewport at the failing step, as a base64 string.
        /// Optional — empty when no screenshot is available. Ships alongside <see cref="Snapshot"/>.
        /// </summary>
        public string Screenshot { get; init; } = string.Empty;
    }

    /// <summary>
    /// Calls the AI intervention-suggestion service, which returns a UserInterventionOptions.
    /// </summary>
    public class UserActionSuggestionAgent
    {
        /// <summary>
        /// Injected once and shared by every RunAsync call.
        /// </summary>
        private readonly IAiPromptService _aiPromptService;

        public UserActionSuggestionAgent(IAiPromptService aiPromptService)
        {
            _aiPromptService = aiPromptService;
        }

        /// <summary>
        /// Calls the AI suggestion service. On any failure (exception, error code, empty response,
        /// unparseable JSON) returns a UserInterventionOptions with no suggestions. The reason is
        /// always rewritten from the reason code and the user action from the request.
        /// </summary>
        public async Task<UserInterventionOptions> RunAsync(SuggestionRequest request, CancellationToken token)
        {
            // Built before the call so every early return hands back the same object.
            var fallbackReason = BuildFallbackReason(request.ReasonCode);
            var fallback = new UserInterventionOptions
            {
                Reason = fallbackReason,
                UserAction = request.UserAction
            };

            AiResponse response;
            try
            {
                // catch (Exception) also catches OperationCanceledException, so a cancelled token
                // returns the fallback instead of propagating.
                response = await AskAsync(request, token);
            }
            catch (Exception)
            {
                return fallback;
            }

            if (response.ErrorCode != AiErrorCode.None || string.IsNullOrEmpty(response.Response))
            {
                return fallback;
            }

            var jsonSlice = ExtractJson(response.Response);
            if (string.IsNullOrWhiteSpace(jsonSlice))
            {
                return fallback;
            }

            try
            {
                var parsed = JsonSerializer.Deserialize<UserInterventionOptions>(jsonSlice);
                if (parsed == null)
                {
                    return fallback;
                }

                // Whatever the model put in UserAction or Reason is replaced, so callers see
                // request-derived values in both.
                parsed.UserAction = request.UserAction;
                parsed.Reason = fallbackReason;
                // Guarantees a non-null list even when the JSON omitted suggestions or set them to
                // null.
                parsed.Suggestions ??= new List<UserInterventionSuggestion>();
                return parsed;
            }
            catch
            {
                return fallback;
            }
        }

        private Task<AiResponse> AskAsync(SuggestionRequest request, CancellationToken token)
        {
            // The payload text is always the first part, and the image part, when present, is
            // second.
            var payload = BuildPayload(request);
            var parts = new List<AiMessageContent> { AiMessageContent.Text(payload) };

            // The screenshot rides along as an actual image part; the model sees it directly
            // instead of as base64 text.
            if (!string.IsNullOrEmpty(request.Screenshot))
            {
                parts.Add(AiMessageContent.Screenshot(request.Screenshot));
            }

            // The request type selects the suggestion prompt on the service side.
            return _aiPromptService.AskWithPromptAsync(
                AiRequestType.AskForUserSuggestion,
                parts,
                token: token,
                timeoutMilliseconds: request.TimeoutMs);
        }

        private static string BuildPayload(SuggestionRequest request)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("User action: ").AppendLine(request.UserAction);
            // The enum is sent as an uppercase token, not its C# name.
            sb.Append("Reason code: ").AppendLine(MapReasonCode(request.ReasonCode));

            if (!string.IsNullOrWhiteSpace(request.ErrorDetail))
            {
                sb.Append("Error detail: ").AppendLine(request.ErrorDetail);
            }

            if (request.Candidates != null && request.Candidates.Count > 0)
            {
                sb.AppendLine("Ambiguous candidates from the failed selector (each item corresponds to a real element on the page — resolve which one the user meant using the snapshot below):");
                foreach (var candidate in request.Candidates)
                {
                    sb.Append("- ").AppendLine(candidate);
                }
            }

            // Uses the same IsNullOrEmpty test as AskAsync, so this line matches whether an image
            // part was actually attached.
            sb.Append("Page screenshot: ").AppendLine(
                string.IsNullOrEmpty(request.Screenshot)
                    ? "NOT AVAILABLE (work from the ARIA snapshot alone)."
                    : "ATTACHED (image of the visible viewport, taken at the same moment as the ARIA snapshot below — see PAGE SCREENSHOT in the system prompt).");

            sb.AppendLine("Page ARIA snapshot (this is the ONLY source of truth for what exists on the page — every suggestion you emit must name an element that literally appears below):");
            // A blank snapshot is replaced with a placeholder so the heading is never followed by
            // nothing.
            sb.Append(string.IsNullOrWhiteSpace(request.Snapshot) ? "<snapshot unavailable>" : request.Snapshot);

            return sb.ToString();
        }

        /// <summary>
        /// Unrecognised codes are sent as NO_COMMANDS, the same as NoCommands.
        /// </summary>
        private static string MapReasonCode(SuggestionReasonCode code) => code switch
        {
            SuggestionReasonCode.Ambiguous => "AMBIGUOUS",
            SuggestionReasonCode.NotFound => "NOT_FOUND",
            SuggestionReasonCode.NoCommands => "NO_COMMANDS",
            _ => "NO_COMMANDS"
        };

        /// <summary>
        /// NoCommands and any other unlisted code share the request-to-rephrase message.
        /// </summary>
        private static string BuildFallbackReason(SuggestionReasonCode code) => code switch
        {
            SuggestionReasonCode.Ambiguous => "Multiple elements found",
            SuggestionReasonCode.NotFound => "I can’t find the element. can you please give me an additional explanation how to locate it?",
            _ => "I don’t understand the action that I must execute, can you please rephrase it, or give me more hints what to do"
        };

        /// <summary>
        /// The reply is trimmed and returned whole if it is brace-delimited. Otherwise the first
        /// fenced block is taken when its content is brace-delimited, and failing that the first
        /// balanced object. An empty string means no object was found.
        /// </summary>
        private static string ExtractJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            var text = raw.Trim();

            if (text.StartsWith('{') && text.EndsWith('}'))
            {
                return text;
            }

            var fenceStart = text.IndexOf("```", StringComparison.Ordinal);
            if (fenceStart >= 0)
            {
                var afterTag = text.IndexOf('\n', fenceStart);
                if (afterTag > 0)
                {
                    var fenceEnd = text.IndexOf("```", afterTag + 1, StringComparison.Ordinal);
                    if (fenceEnd > afterTag)
                    {
                        var inner = text.Substring(afterTag + 1, fenceEnd - afterTag - 1).Trim();
                        if (inner.StartsWith('{') && inner.EndsWith('}'))
                        {
                            return inner;
                        }
                    }
                }
            }

            // With no '{' at all, there is no object to return.
            var braceStart = text.IndexOf('{');
            if (braceStart < 0)
            {
                return string.Empty;
            }

            var depth = 0;
            var inString = false;
            var escapeNext = false;
            // Escape and string state are tracked so braces inside quoted values do not change
            // depth. The substring closes at the '}' that brings depth back to zero.
            for (var i = braceStart; i < text.Length; i++)
            {
                var c = text[i];
                if (inString)
                {
                    if (escapeNext) escapeNext = false;
                    else if (c == '\\') escapeNext = true;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) { return text.Substring(braceStart, i - braceStart + 1); } }
            }
            // Unbalanced input, such as a truncated reply, yields an empty string, which RunAsync
            // turns into the fallback.
            return string.Empty;
        }
    }
}
