namespace CyvovelAI.Interfaces;

/// <summary>
/// Outcome code of an AI request. None, NoError, Ok, Empty and Success are the same value: no error.
/// </summary>
public enum AiErrorCode
{
    None = 0,
    NoError = None,
    Ok = None,
    Empty = None,
    Success = None,
    NotAllowed,
    InternalError,
    DecodingFailure,
    XPathValueUnavailable,
    PasswordFieldsNotSupported,
    HtmlContainsSensitivePasswordData
}
