using System.Text.Json;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Decides what <see cref="PlaywrightRecorderBridge"/> does with a message the injected recorder
/// sends through its binding, in place of the extension's background page. A request names itself
/// by its <c>type</c>; a recorded action carries the player's message type in <c>messageType</c>.
/// </summary>
internal static class ExtensionMessageRouter
{
    internal enum Handling
    {
        Ignore,
        AcknowledgeWebSocketConfig,
        ReportRecordingState,
        AnswerWithScreenshot,
        PrimeScreenshot,
        RelayToFrames,
        HoldRightClick,
        NoteNewContentScript,
        RememberCaptureData,
        ForwardToPlayer
    }

    /// <summary>
    /// The handling, and for <see cref="Handling.ForwardToPlayer"/> the player's message type.
    /// </summary>
    internal readonly record struct Decision(Handling Handling, int MessageType);

    private static readonly Dictionary<string, Handling> HandlingByType = new(StringComparer.Ordinal)
    {
        ["setWebSocketConfig"] = Handling.AcknowledgeWebSocketConfig,
        ["getRecordingState"] = Handling.ReportRecordingState,
        ["captureScreenshot"] = Handling.AnswerWithScreenshot,
        ["primeScreenshot"] = Handling.PrimeScreenshot,
        ["getFrameOnCrossDomain"] = Handling.RelayToFrames,
        ["rightClick"] = Handling.HoldRightClick,
        ["contentScriptLoaded"] = Handling.NoteNewContentScript,
        ["captureData"] = Handling.RememberCaptureData
    };

    /// <summary>
    /// Outside a recording the page's actions are not steps: a primed screenshot, a held right click
    /// and a recorded action are then ignored.
    /// </summary>
    internal static Decision Decide(JsonElement message, bool isRecording)
    {
        if (message.ValueKind != JsonValueKind.Object)
        {
            return new Decision(Handling.Ignore, 0);
        }

        if (message.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
            && HandlingByType.TryGetValue(type.GetString()!, out var handling))
        {
            var recordingOnly = handling is Handling.PrimeScreenshot or Handling.HoldRightClick;
            return new Decision(recordingOnly && !isRecording ? Handling.Ignore : handling, 0);
        }

        if (isRecording
            && message.TryGetProperty("messageType", out var messageType)
            && messageType.ValueKind == JsonValueKind.Number
            && messageType.TryGetInt32(out var playerMessageType))
        {
            return new Decision(Handling.ForwardToPlayer, playerMessageType);
        }

        return new Decision(Handling.Ignore, 0);
    }
}
