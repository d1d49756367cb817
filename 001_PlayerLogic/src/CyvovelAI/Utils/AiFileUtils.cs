namespace CyvovelAI.Utils;

/// <summary>
/// Checks and reads files that are sent to the AI with a query.
/// </summary>
public static class AiFileUtils
{
    private const long MaxFileSizeBytes = 20 * 1024 * 1024;

    /// <summary>
    /// The file must exist, be non-empty, at most 20 MB and of a type MimeTypeHelper knows;
    /// otherwise errorMessage says why.
    /// </summary>
    public static bool IsValidFile(string filePath, out string errorMessage)
    {
        var file = new FileInfo(filePath);
        if (!file.Exists)
        {
            errorMessage = $"File not found: {filePath}";
            return false;
        }
        if (file.Length == 0)
        {
            errorMessage = $"File is empty: {filePath}";
            return false;
        }
        if (file.Length > MaxFileSizeBytes)
        {
            errorMessage = $"File is larger than {MaxFileSizeBytes / (1024 * 1024)} MB: {filePath}";
            return false;
        }
        if (MimeTypeHelper.GetMimeType(filePath) == MimeTypeHelper.UnknownMimeType)
        {
            errorMessage = $"File type '{file.Extension}' is not supported: {filePath}";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Reads the file as base64. A read failure gives Success false and the reason in ErrorMessage.
    /// </summary>
    public static async Task<(bool Success, string Content, string ErrorMessage)> LoadFileContentAsync(string filePath, CancellationToken token)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(filePath, token);
            return (true, Convert.ToBase64String(bytes), string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, string.Empty, $"Could not read file {filePath}: {ex.Message}");
        }
    }
}
