namespace CyvovelAI.Interfaces;

/// <summary>
/// Answers of validation prompts: Yes/No for page and screenshot checks, True/False for expressions.
/// </summary>
public enum AiValidateReponseType
{
    Yes,
    No,
    True,
    False
}
