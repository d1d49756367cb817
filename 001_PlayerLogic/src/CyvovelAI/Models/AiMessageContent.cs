namespace CyvovelAI.Models;

/// <summary>
/// One part of the user message. Type is "text", "image" (a base64 screenshot) or "file" (base64
/// content with its MIME type and name).
/// </summary>
public class AiMessageContent
{
    public string Type { get; set; }
    public string Content { get; set; }
    public string MimeType { get; set; }
    public string FileName { get; set; }

    public static AiMessageContent Text(string text)
    {
        return new AiMessageContent { Type = "text", Content = text };
    }

    public static AiMessageContent Screenshot(string screenshot)
    {
        return new AiMessageContent { Type = "image", Content = screenshot };
    }

    public static AiMessageContent File(string content, string mimeType, string fileName)
    {
        return new AiMessageContent { Type = "file", Content = content, MimeType = mimeType, FileName = fileName };
    }
}
