/*
 * Maps a file's extension to the MIME type sent with a file to the AI. AiFileUtils.IsValidFile
 * rejects any file whose extension gives the fallback.
 */
namespace CyvovelAI.Utils;

/// <summary>
/// MIME types of the files that can be sent to the AI, by file extension.
/// </summary>
public static class MimeTypeHelper
{
    /// <summary>
    /// No table entry maps to this value, so getting it back always means the extension is not
    /// listed.
    /// </summary>
    public const string UnknownMimeType = "application/octet-stream";

    /// <summary>
    /// Keys keep the leading dot because Path.GetExtension returns it. Case is ignored, so ".PDF"
    /// matches ".pdf".
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".txt"] = "text/plain",
        [".log"] = "text/plain",
        [".md"] = "text/markdown",
        [".csv"] = "text/csv",
        [".json"] = "application/json",
        [".xml"] = "application/xml",
        [".htm"] = "text/html",
        [".html"] = "text/html",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".webp"] = "image/webp",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation"
    };

    /// <summary>
    /// UnknownMimeType for an extension not in the list.
    /// </summary>
    public static string GetMimeType(string filePath)
    {
        // The ?? keeps a null extension from reaching TryGetValue, which throws on a null key.
        // "notes" has no extension and gives UnknownMimeType; "a.tar.pdf" looks up only ".pdf".
        return MimeTypes.TryGetValue(Path.GetExtension(filePath) ?? string.Empty, out var mimeType) ? mimeType : UnknownMimeType;
    }
}
