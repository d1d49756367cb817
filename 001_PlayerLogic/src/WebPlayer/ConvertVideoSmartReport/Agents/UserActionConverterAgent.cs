/*
 * Turns one user action into Playwright commands by sending a text prompt, plus an optional
 * screenshot image, to the AI prompt service and parsing the JSON object the model returns.
 * RunAsync builds the text with BuildUserMessage, calls the service, then uses ExtractJson to
 * isolate a JSON object before deserializing it. A service error code, an empty reply, a reply
 * with no JSON object, a null result or a deserialization exception each produce a
 * CreateErrorResult value. Exceptions thrown by the service call itself are not caught here. The
 * injected prompt service is the only instance state.
 */
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Agents
{
    /// <summary>
    /// Converts a single user action into Playwright commands via LLM.
    /// </summary>
    public class UserActionConverterAgent
    {
        /// <summary>
        /// Set once by the constructor and used by every RunAsync call.
        /// </summary>
        private readonly IAiPromptService _aiPromptService;

        public UserActionConverterAgent(IAiPromptService aiPromptService)
        {
            _aiPromptService = aiPromptService;
        }

        /// <summary>
        /// Runs the agent: builds message with userPrompt + snapshot + optional screenshot, calls LLM, deserializes response.
        /// </summary>
        public async Task<UserActionToPlaywrightCommands> RunAsync(
            string userPrompt,
            string snapshot,
            string originalUserAction = "",
            IReadOnlyList<PlaywrightCommand> executedHistory = null,
            CancellationToken token = default,
            bool openPageAvailable = true,
            string screenshot = null,
            int timeoutSeconds = 0,
            string platformHints = "")
        {
            // One flag drives both the attached image part and the prompt line saying whether a
            // screenshot is attached, so the two always agree.
            var hasScreenshot = !string.IsNullOrEmpty(screenshot);
            // The text part always comes first. platformHints is passed as BuildUserMessage's
            // seventh argument, recentPageMessages, so non-blank hints appear under the
            // recent-page-messages heading.
            var parts = new List<AiMessageContent>
            {
                AiMessageContent.Text(BuildUserMessage(userPrompt, snapshot, originalUserAction, executedHistory, openPageAvailable, hasScreenshot, platformHints))
            };

            if (hasScreenshot)
            {
                parts.Add(AiMessageContent.Screenshot(screenshot));
            }

            // The timeout is converted from seconds to milliseconds, so 30 becomes 30000. The
            // default of 0 is passed through as 0.
            var response = await _aiPromptService.AskWithPromptAsync(
                AiRequestType.ConvertManualScriptToLocotaTest,
                parts,
                token: token,
                timeoutMilliseconds: timeoutSeconds * 1000);

            // An error code and a null or empty reply both count as failure, even when the other
            // condition looks fine.
            if (response.ErrorCode != AiErrorCode.None || string.IsNullOrEmpty(response.Response))
            {
                var errorResult = CreateErrorResult(userPrompt, response.ErrorMessage ?? "AI error");
                // With no error code but an empty reply, the message becomes "Empty AI response".
                // Otherwise it keeps the service's message, or "AI error" when that message is
                // null.
                errorResult.ErrorMessage = response.ErrorCode == AiErrorCode.None && string.IsNullOrEmpty(response.Response)
                    ? "Empty AI response" : errorResult.ErrorMessage;
                return errorResult;
            }

            // Model replies may wrap the object in markdown fences or surround it with prose, so
            // the object is located before parsing.
            var jsonSlice = ExtractJson(response.Response);
            if (string.IsNullOrWhiteSpace(jsonSlice))
            {
                return CreateErrorResult(userPrompt, "Failed to deserialize AI response");
            }

            try
            {
                // A null result and any exception both map to the same error result, so a
                // malformed reply never escapes as an exception.
                return JsonSerializer.Deserialize<UserActionToPlaywrightCommands>(jsonSlice)
                    ?? CreateErrorResult(userPrompt, "Failed to deserialize AI response");
            }
            catch
            {
                return CreateErrorResult(userPrompt, "Failed to deserialize AI response");
            }
        }

        /// <summary>Extracts a JSON object substring from an AI response, handling markdown fences and stray prose.</summary>
        private static string ExtractJson(string raw)
        {
            // A blank input yields an empty string, which both callers treat as a parse failure.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            var text = raw.Trim();

            // Fast path: the trimmed reply is returned unchanged when it starts with '{' and ends
            // with '}'.
            if (text.StartsWith('{') && text.EndsWith('}'))
            {
                return text;
            }

            // The fence's opening line, such as ```json, is skipped up to its newline, and the
            // text up to the next ``` is taken. For "Here:\n```json\n{\"a\":1}\n```" the inner
            // text is {"a":1}. A fence whose content is not brace-delimited falls through to the
            // brace scan.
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

            // Last resort: scan from the first '{' for a balanced object.
            var braceStart = text.IndexOf('{');
            if (braceStart < 0)
            {
                return string.Empty;
            }

            // Braces are counted only outside string literals. A backslash marks the next
            // character as escaped, so \" does not end a string. For x {"a":"}"} y the '}' inside
            // the string is ignored and {"a":"}"} is returned.
            var depth = 0;
            var inString = false;
            var escapeNext = false;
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
            // If the braces never balance, an empty string is returned.
            return string.Empty;
        }

        /// <summary>Message for the user part: user prompt plus ARIA snapshot (and already-executed history, if any).</summary>
        private static string BuildUserMessage(
            string userPrompt,
            string snapshot,
            string originalUserAction,
            IReadOnlyList<PlaywrightCommand> executedHistory,
            bool isPageOpen,
            bool hasScreenshot,
            string recentPageMessages = "")
        {
            var sb = new System.Text.StringBuilder();
            // The user action always comes first. The snapshot always comes last and gets no
            // trailing newline.
            sb.Append("User action: ").AppendLine(userPrompt);

            // Current date/time is TODAY's date computed locally — give it so the model does not invent one.
            var now = DateTime.Now;
            // Uses the machine's local clock, formatted as yyyy-MM-dd HH:mm followed by the
            // weekday name in parentheses. The next line adds the following day's date.
            sb.Append("Current local date and time: ").Append(now.ToString("yyyy-MM-dd HH:mm")).Append(" (").Append(now.DayOfWeek).AppendLine(")");
            sb.Append("Tomorrow: ").AppendLine(now.AddDays(1).ToString("yyyy-MM-dd"));
            sb.AppendLine("Use this date as the source of truth for any relative date phrase (today, tomorrow, today+N, yesterday, next Monday, etc.). Never output a placeholder date or a date you did not compute from this value.");

            // The original action is added only when it is non-blank and differs from the prompt
            // under an ordinal, case-sensitive comparison.
            if (!string.IsNullOrWhiteSpace(originalUserAction) &&
                !string.Equals(originalUserAction, userPrompt, StringComparison.Ordinal))
            {
                sb.Append("Original user action this continues: ").AppendLine(originalUserAction);
            }

            // Commands named "snapshot" are dropped after trimming, ignoring case. Commands with a
            // null name are kept. A null history gives null here, which skips the section.
            var executedWithoutSnapshot = executedHistory
                ?.Where(c => !string.Equals(c.Command?.Trim(), "snapshot", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (executedWithoutSnapshot != null && executedWithoutSnapshot.Count > 0)
            {
                sb.AppendLine("Commands already executed in previous turns for this user action (DO NOT REPEAT THEM and DO NOT put their intent back into next_action):");
                foreach (var cmd in executedWithoutSnapshot)
                {
                    // Each command is listed through its own ToString().
                    sb.Append("- ").AppendLine(cmd.ToString());
                }
            }

            sb.Append("Web page opened: ").AppendLine(isPageOpen ? "YES" : "NO (the browser tab is blank). Unless the user action itself says which URL to open, emit needs_user_input with type \"missing_url\".");

            sb.Append("Page screenshot: ").AppendLine(
                hasScreenshot
                    ? "ATTACHED (image of the visible viewport, taken at the same moment as the ARIA snapshot below — see PAGE SCREENSHOT in the system prompt)."
                    : "NOT AVAILABLE (work from the ARIA snapshot alone).");

            // This section appears only when the text is non-blank. The text is appended as-is,
            // with no newline added.
            if (!string.IsNullOrWhiteSpace(recentPageMessages))
            {
                sb.AppendLine("Messages the page showed recently (newest last; they may no longer be on the page — capture them with `capture-message`):");
                sb.Append(recentPageMessages);
            }

            sb.AppendLine("Page ARIA snapshot:");
            sb.Append(snapshot);

            return sb.ToString();
        }

        /// <summary>
        /// Failure results have an empty, non-null Commands array, and NextAction is set to the
        /// unchanged user prompt.
        /// </summary>
        private static UserActionToPlaywrightCommands CreateErrorResult(string userPrompt, string errorMessage)
        {
            return new UserActionToPlaywrightCommands
            {
                Commands = Array.Empty<PlaywrightCommand>(),
                NextAction = userPrompt,
                ErrorMessage = errorMessage
            };
        }
    }
}
