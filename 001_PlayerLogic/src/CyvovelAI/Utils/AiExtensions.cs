using Cyvovel.Infra.Data.Enums;
using CyvovelAI.Interfaces;
using CyvovelAI.Models;

namespace CyvovelAI.Utils;

public static class AiExtensions
{
    /// <summary>
    /// The step error code for the AI error code of a response.
    /// </summary>
    public static ErrorCodes GetErrorCode(this AiResponse response)
    {
        return response.ErrorCode switch
        {
            AiErrorCode.None => ErrorCodes.NoError,
            AiErrorCode.NotAllowed => ErrorCodes.UnAuthorized,
            AiErrorCode.DecodingFailure => ErrorCodes.AIInvalidResult,
            AiErrorCode.XPathValueUnavailable => ErrorCodes.NoElementFoundByAI,
            _ => ErrorCodes.AiUnknownError
        };
    }
}
