using CyvovelAI.Models;

namespace CyvovelAI.Prompts.Utils;

public static class AiSettingsExtensions
{
    /// <summary>
    /// The settings to send with a prompt: each value set on the instruction wins, unset ones
    /// (0, empty, null, or no settings at all) come from the prompt.
    /// </summary>
    public static AiRequestParameters GetAiSettings(this AiRequestParameters settings, AiPrompt prompt)
    {
        return new AiRequestParameters
        {
            AiType = settings?.AiType,
            Model = !string.IsNullOrEmpty(settings?.Model) ? settings.Model : prompt.Model,
            MaxTokens = settings?.MaxTokens > 0 ? settings.MaxTokens : prompt.MaxTokens,
            Temperature = settings?.Temperature ?? prompt.Temperature
        };
    }
}
