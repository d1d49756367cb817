using CyvovelAI.Interfaces;

namespace CyvovelAI.Prompts.Utils;

/// <summary>
/// The system prompt of a request type with its default model, token limit and temperature.
/// </summary>
public class AiPrompt
{
    public AiRequestType RequestType { get; set; }
    public string SystemPrompt { get; set; }
    public string Model { get; set; }
    public int MaxTokens { get; set; }
    public double Temperature { get; set; }
}
