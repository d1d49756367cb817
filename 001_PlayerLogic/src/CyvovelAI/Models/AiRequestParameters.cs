namespace CyvovelAI.Models;

/// <summary>
/// AI settings of an instruction. Unset values (0, empty, null) fall back to the prompt's own.
/// </summary>
public class AiRequestParameters
{
    public int MaxTokens { get; set; }
    public string AiType { get; set; }
    public string Model { get; set; }
    public double? Temperature { get; set; }
}
