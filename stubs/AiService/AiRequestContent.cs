// Stand-in for the AI service (a large language model behind a server) that the player's AI client
// calls; the model is not rebuilt. This file reads one request the way the model would read it: the
// user's words, the defaults it is given, and the sources the request holds (page HTML, text files,
// and the text of screenshots and image files, read by Debian's tesseract OCR).
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AiServiceStandIn;

public sealed class AiRequestContent
{
    // Inputs are marked "<<<Name ... Name>>>"; the value command marks them "<name>" ... "</name>" on lines of their own.
    private static readonly Regex BlockPattern = new(@"<<<(\w+)\s*(.*?)\s*\1>>>", RegexOptions.Singleline);
    private static readonly Regex TagBlockPattern = new(@"^<(\w+)>\r?$\s*(.*?)\s*^</\1>\r?$", RegexOptions.Singleline | RegexOptions.Multiline);
    private static readonly string[] QuestionBlocks = { "Request", "Statement", "Query", "Sentence", "Instruction", "user_request" };
    // The XPath prompt sends "Action Description: '...'" and "HTML: ..."; the planner "User action: ..." (its lines up to
    // the date line) and, last, "Page ARIA snapshot:".
    private static readonly Regex ActionHtmlPattern = new(@"^Action Description: '(?<Instruction>.*?)'\r?\nHTML: (?<Html>.*)$", RegexOptions.Singleline);
    private static readonly Regex PlannerPattern = new(@"^User action: (?<Request>.*?)\r?\n^Current local date and time:.*?^Page ARIA snapshot:\r?\n(?<Snapshot>.*)$", RegexOptions.Singleline | RegexOptions.Multiline);

    private readonly Dictionary<string, string> _blocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The request type (route /prompt) or the request class (route /ask).</summary>
    public string Kind { get; private set; }

    /// <summary>The user's words: the query, statement, request or instruction.</summary>
    public string Question { get; private set; }

    public List<string> Htmls { get; } = new();

    /// <summary>The text lines of every source: page HTML, text files and images.</summary>
    public List<string> Lines { get; } = new();

    /// <summary>The words read on the images, each with its box in pixels.</summary>
    public List<(string Text, int Left, int Top, int Width, int Height)> ImageWords { get; } = new();

    /// <summary>Whether the request gave a page, a file or an image to read, readable or not.</summary>
    public bool HasSource { get; private set; }

    public string Block(string name) => _blocks.GetValueOrDefault(name);

    public static async Task<AiRequestContent> ReadAsync(string route, JsonNode body)
    {
        var content = new AiRequestContent();
        var texts = new List<string>();
        if (route == "ask")
        {
            content.Kind = (string)body["RequestKind"];
            texts.Add((string)body["Query"] ?? string.Empty);
        }
        else
        {
            content.Kind = (string)body["Type"];
            foreach (var part in body["Contents"]?.AsArray() ?? new JsonArray())
            {
                var type = (string)part["Type"];
                var mimeType = (string)part["MimeType"] ?? string.Empty;
                var data = (string)part["Content"] ?? string.Empty;
                if (type == "text")
                {
                    texts.Add(data);
                    continue;
                }

                content.HasSource = true;
                if (type == "image" || mimeType.StartsWith("image/"))
                {
                    content.AddImageText(await ReadImageTextAsync(Convert.FromBase64String(data)));
                }
                else if (mimeType == "text/html")
                {
                    content.Htmls.Add(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
                }
                else if (mimeType.StartsWith("text/") || mimeType is "application/json" or "application/xml")
                {
                    content.AddText(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
                }
            }
        }

        var rest = new StringBuilder();
        foreach (var text in texts)
        {
            var labelled = new[] { ActionHtmlPattern, PlannerPattern }.Select(pattern => pattern.Match(text)).FirstOrDefault(match => match.Success);
            foreach (var group in labelled?.Groups.Values.Skip(1) ?? [])
            {
                content.AddBlock(group.Name, group.Value.Trim());
            }
            var outside = BlockPattern.Replace(labelled == null ? text : string.Empty, match => content.AddBlock(match.Groups[1].Value, match.Groups[2].Value));
            rest.AppendLine(TagBlockPattern.Replace(outside, match => content.AddBlock(match.Groups[1].Value, match.Groups[2].Value)).Trim());
        }

        content.Question = QuestionBlocks.Select(content.Block).FirstOrDefault(question => question != null)
                           ?? (rest.ToString().Trim() is { Length: > 0 } plain ? plain : (string)body["UserPrompt"]);
        foreach (var html in content.Htmls)
        {
            content.AddHtmlText(html);
        }

        return content;
    }

    private string AddBlock(string name, string value)
    {
        if (name is "Html" or "Htmls")
        {
            HasSource = true;
            Htmls.Add(value);
        }
        _blocks.TryAdd(name, value);
        return string.Empty;
    }

    private void AddText(string text)
    {
        Lines.AddRange(text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
    }

    /// <summary>
    /// The words of tesseract's TSV output (level 5 rows: left, top, width, height, confidence, text)
    /// with their boxes; the words of one text line make one line.
    /// </summary>
    private void AddImageText(string tsv)
    {
        var lines = new Dictionary<string, List<string>>();
        foreach (var row in tsv.Split('\n').Select(row => row.TrimEnd('\r').Split('\t')).Where(row => row.Length == 12 && row[0] == "5" && row[11].Trim().Length > 0))
        {
            var (left, top, width, height) = (int.Parse(row[6]), int.Parse(row[7]), int.Parse(row[8]), int.Parse(row[9]));
            ImageWords.Add((row[11].Trim(), left, top, width, height));
            var line = $"{row[1]}.{row[2]}.{row[3]}.{row[4]}";
            (lines.TryGetValue(line, out var words) ? words : lines[line] = new List<string>()).Add(row[11].Trim());
        }
        AddText(string.Join("\n", lines.Values.Select(words => string.Join(" ", words))));
    }

    /// <summary>Each piece of text of the page is a line; so is an input's value or placeholder.</summary>
    private void AddHtmlText(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        foreach (var node in document.DocumentNode.Descendants())
        {
            if (node.NodeType == HtmlNodeType.Text && node.ParentNode.Name is not ("script" or "style"))
            {
                AddText(HtmlEntity.DeEntitize(node.InnerText));
            }
            else if (node.Name is "input" or "textarea")
            {
                AddText(node.GetAttributeValue("value", null) ?? node.GetAttributeValue("placeholder", string.Empty));
            }
        }
    }

    /// <summary>The words of an image with their boxes, read by the tesseract command (Debian package tesseract-ocr).</summary>
    private static async Task<string> ReadImageTextAsync(byte[] image)
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(path, image);
            var start = new ProcessStartInfo("tesseract", $"\"{path}\" stdout tsv") { RedirectStandardOutput = true, RedirectStandardError = true };
            // One thread: tesseract's own threads make it many times slower on a busy machine.
            start.Environment["OMP_THREAD_LIMIT"] = "1";
            using var ocr = Process.Start(start);
            var text = await ocr.StandardOutput.ReadToEndAsync();
            await ocr.WaitForExitAsync();
            return text;
        }
        finally
        {
            File.Delete(path);
        }
    }
}
