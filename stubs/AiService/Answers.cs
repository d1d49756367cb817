// Stand-in for the AI service (a large language model behind a server) that the player's AI client
// calls; the model is not rebuilt. This file answers a request from what it holds, by a few small
// rules in place of the model: a value is what follows the query's words in the given text, page or
// image; a validation holds when the given source (or, with none, the statement's own values)
// supports the statement; a created value is computed as the query says (arithmetic, or a date
// counted from today in the given date format); an XPath names the page element whose text or label
// holds the query's words; a table cell is the one of the row holding the most recorded values whose
// text, or its column's header, holds the instruction's target; the words to look for are the
// request's quoted phrase or its key words, and the point to click is the middle of those words where
// the screenshot shows them; the browser commands for a user action play its lines in order up to a
// click, which hands the lines left on: a line clicks the element of the page's ARIA snapshot whose
// name holds its words, or types its quoted value (or the value another line gives for that field)
// into the field it names; with no page open, the line naming a URL opens it, or the user is asked
// for one. Where nothing in the request supports an answer, the answer is an error.
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AiServiceStandIn;

/// <summary>The answer on the wire: the text, or the error code (an AiErrorCode name) and message.</summary>
public sealed record AiAnswer(string Response, string ErrorCode = null, string ErrorMessage = null)
{
    public static AiAnswer NoAnswer(string message) => new(null, "XPathValueUnavailable", message);
}

public static class Answers
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "of", "in", "on", "at", "from", "for", "to", "into", "and", "with", "by", "this", "that",
        "is", "are", "what", "which", "please", "me", "give", "get", "find", "capture", "extract", "read", "return",
        "value", "file", "document", "page", "screen", "screenshot", "image", "picture", "shown", "show", "shows",
        "displayed", "there", "click", "press", "enter", "type", "select", "choose", "button", "link", "field"
    };

    // The start of a line that types into a field.
    private const string TypingVerb = @"^(enter|type|fill|write|input|put)\s+";

    // Longer forms first, so that "is greater than" is not read as "is".
    private static readonly (string Word, string Op)[] Operators =
    {
        ("is not equal to", "!="), ("is greater than or equal to", ">="), ("is less than or equal to", "<="),
        ("is greater than", ">"), ("is more than", ">"), ("is after", ">"), ("is less than", "<"), ("is before", "<"),
        ("does not contain", "!contains"), ("contains", "contains"), ("starts with", "starts"), ("ends with", "ends"),
        ("is equal to", "=="), ("equals", "=="), ("!=", "!="), ("==", "=="), (">=", ">="), ("<=", "<="),
        (">", ">"), ("<", "<"), ("=", "=="), ("is not", "!="), ("is", "==")
    };

    public static AiAnswer Answer(AiRequestContent request) => request.Kind switch
    {
        "CaptureValueFromFileAi" or "ExtractValueFromScreenshot" or "AiExtractValueFromDomRequest" => FindValue(request),
        "AnalyzeFile" or "ValidateExpression" => Validate(request, "True", "False"),
        "Validate" or "AiValidateDomRequest" => Validate(request, "Yes", "No"),
        "Value" => CreateValue(request),
        "XpathGeneration" => FindXpath(request, xpath => xpath),
        "ActionToXpath" or "EditableTextAction_to_Xpath" => FindXpath(request, xpath => JsonSerializer.Serialize(new { xpath })),
        "AIPrompt" or "GetAction" => Answered(Target(request.Question), "The request names nothing to look for"),
        "AbstractionLayer_LocotaValidateDom" => Answered(Target(Split(request.Question ?? string.Empty) is { Op: not null } split ? split.Left : request.Question),
            "The question names nothing to look for"),
        "KeywordExtraction" => FindShownWord(request),
        "BackendInitiated" => FindPoint(request),
        "ConvertManualScriptToLocotaTest" => Plan(request),
        "ToIdentifyCellInTable" => FindCell(request),
        _ => AiAnswer.NoAnswer($"The stand-in has no rule for requests of kind {request.Kind}")
    };

    private static AiAnswer Answered(string answer, string noAnswer) => answer != null ? new AiAnswer(answer) : AiAnswer.NoAnswer(noAnswer);

    /// <summary>What the words point at: their first quoted phrase, else their key words; null when they have none.</summary>
    private static string Target(string text)
    {
        var phrase = Regex.Match(text ?? string.Empty, @"['""]([^'""]+)['""]");
        return phrase.Success ? phrase.Groups[1].Value : KeyWords(text) is { Count: > 0 } words ? string.Join(" ", words) : null;
    }

    /// <summary>The target of the sentence, when the screenshot shows it.</summary>
    private static AiAnswer FindShownWord(AiRequestContent request)
    {
        var word = Target(request.Question);
        return word != null && request.Lines.Any(line => WordPattern(word).IsMatch(line))
            ? new AiAnswer(JsonSerializer.Serialize(new { success = "true", wordFound = word, explanation = $"'{word}' is shown on the screenshot" }))
            : AiAnswer.NoAnswer($"The screenshot shows nothing the sentence '{request.Question}' names");
    }

    /// <summary>The middle of the words of the sentence's target as the screenshot shows them, one after another.</summary>
    private static AiAnswer FindPoint(AiRequestContent request)
    {
        var tokens = (Target(request.Question) ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var shown = request.ImageWords;
        for (var first = 0; tokens.Length > 0 && first + tokens.Length <= shown.Count; first++)
        {
            var run = shown.Skip(first).Take(tokens.Length).ToList();
            if (run.Zip(tokens).All(pair => string.Equals(Regex.Replace(pair.First.Text, @"^\W+|\W+$", string.Empty), pair.Second, StringComparison.OrdinalIgnoreCase)))
            {
                var (left, top) = (run.Min(word => word.Left), run.Min(word => word.Top));
                var (right, bottom) = (run.Max(word => word.Left + word.Width), run.Max(word => word.Top + word.Height));
                return new AiAnswer($"coordinates: {(left + right) / 2}, {(top + bottom) / 2}");
            }
        }
        return AiAnswer.NoAnswer($"The screenshot shows nothing the sentence '{request.Question}' names");
    }

    /// <summary>
    /// The browser commands for the user action on the page its ARIA snapshot describes: with no page
    /// open, the URL its line names is opened, or the user is asked for one; otherwise its lines are
    /// played in order up to the first click. The lines left are the next action.
    /// </summary>
    private static AiAnswer Plan(AiRequestContent request)
    {
        var lines = (request.Question ?? string.Empty).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        var snapshot = request.Block("Snapshot") ?? string.Empty;
        if (Regex.IsMatch(snapshot, @"^URL: (about:|\s*$)", RegexOptions.Multiline))
        {
            var urlLine = lines.FindIndex(line => Regex.IsMatch(line, @"(https?|file)://"));
            return new AiAnswer(urlLine >= 0
                ? Commands(new[] { new { command = "open", arguments = new[] { Regex.Match(lines[urlLine], @"(https?|file)://[^\s'""]+").Value } } }, lines.Where((_, index) => index != urlLine))
                : JsonSerializer.Serialize(new { commands = Array.Empty<object>(), needs_user_input = new { type = "missing_url", reason = "The action names no page to open" } }));
        }

        // A line giving the value for a field is no step: the line that enters into that field with no quoted value types it.
        var given = lines.Select(line => Regex.Match(line, @"^Use the exact value '(?<value>[^']*)' for the (?<field>.+) field\.$")).FirstOrDefault(match => match.Success);
        lines.RemoveAll(line => line == given?.Value);
        var elements = Regex.Matches(snapshot, @"^\s*- (?<role>[\w-]+) ""(?<name>[^""]*)""", RegexOptions.Multiline);
        var commands = new List<object>();
        while (lines.Count > 0)
        {
            var line = lines[0];
            lines.RemoveAt(0);
            var typing = Regex.Match(line, TypingVerb + @"(['""])(?<value>.*?)\2\s+(in|into)\s+(?<field>.+)$", RegexOptions.IgnoreCase);
            typing = !typing.Success && given != null && Regex.IsMatch(line, TypingVerb, RegexOptions.IgnoreCase)
                     && WordPattern(given.Groups["field"].Value).IsMatch(line) ? given : typing;
            var target = Target(typing.Success ? typing.Groups["field"].Value : line);
            var element = target == null ? null : elements
                .FirstOrDefault(match => (!typing.Success || match.Groups["role"].Value is "textbox" or "searchbox" or "combobox" or "spinbutton")
                                         && WordPattern(target).IsMatch(match.Groups["name"].Value));
            if (element == null)
            {
                return AiAnswer.NoAnswer($"The page has no element for '{line}'");
            }
            var selector = $"internal:role={element.Groups["role"].Value}[name=\"{element.Groups["name"].Value}\"i]";
            commands.Add(typing.Success ? new { command = "fill", arguments = new[] { selector, typing.Groups["value"].Value } } : new { command = "click", arguments = new[] { selector } });
            if (!typing.Success)
            {
                break;
            }
        }
        return new AiAnswer(Commands(commands, given != null && lines.Count > 0 ? lines.Append(given.Value) : lines));
    }

    private static string Commands<T>(IEnumerable<T> commands, IEnumerable<string> linesLeft) =>
        JsonSerializer.Serialize(new { commands, next_action = string.Join("\n", linesLeft) });

    /// <summary>
    /// The cell of the table row holding the most recorded values whose text, or its column's header, holds the
    /// instruction's target, by the value of that row no other row holds; an error where no row or cell fits.
    /// </summary>
    private static AiAnswer FindCell(AiRequestContent request)
    {
        var document = new HtmlDocument();
        document.LoadHtml(request.Block("Html") ?? string.Empty);
        var recorded = JsonSerializer.Deserialize<Dictionary<string, string>>(request.Block("RowValues") ?? "{}").Values.Select(value => value.Trim()).ToList();
        var rows = (document.DocumentNode.SelectNodes("//tr[td]") ?? Enumerable.Empty<HtmlNode>())
            .Select(row => row.Elements("td").Select(cell => Regex.Replace(HtmlEntity.DeEntitize(cell.InnerText), @"\s+", " ").Trim()).ToList()).ToList();
        var headers = (document.DocumentNode.SelectNodes("//tr[th][1]/th") ?? Enumerable.Empty<HtmlNode>()).Select(header => HtmlEntity.DeEntitize(header.InnerText)).ToList();
        var row = rows.OrderByDescending(cells => cells.Count(text => recorded.Contains(text, StringComparer.OrdinalIgnoreCase))).FirstOrDefault();
        var key = row?.FirstOrDefault(text => recorded.Contains(text, StringComparer.OrdinalIgnoreCase) && !text.Contains('\'') && rows.Count(cells => cells.Contains(text)) == 1);
        var target = Target(request.Question);
        var column = key == null || target == null ? -1 : row.FindIndex(text => WordPattern(target).IsMatch(text));
        column = column >= 0 || target == null ? column : headers.FindIndex(header => WordPattern(target).IsMatch(header));
        return column < 0 || column >= (row?.Count ?? 0)
            ? AiAnswer.NoAnswer($"No cell of the table fits '{request.Question}'")
            : new AiAnswer(JsonSerializer.Serialize(new { xpath = $"//tr[td[normalize-space(.)='{key}']]/td[{column + 1}]", confidence = "high", explanation = $"The row of '{key}'", error = string.Empty }));
    }

    private static AiAnswer FindValue(AiRequestContent request)
    {
        if (request.Lines.Count == 0)
        {
            return AiAnswer.NoAnswer("The request holds no readable text to find the value in");
        }
        var words = KeyWords(request.Question);
        var value = words.Count > 0 ? ValueFor(words, request.Lines) : null;
        return value != null ? new AiAnswer(value) : AiAnswer.NoAnswer($"No value for '{request.Question}' in the given text");
    }

    /// <summary>
    /// The text after the words on the first line holding them all, or the next line where nothing
    /// follows them (a label above or beside its value); null when no line holds them all.
    /// </summary>
    private static string ValueFor(List<string> words, List<string> lines)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            var matches = words.Select(word => WordPattern(word).Match(lines[index])).ToList();
            if (matches.All(match => match.Success))
            {
                var rest = lines[index][matches.Max(match => match.Index + match.Length)..].Trim(' ', '\t', ':', '=', '-', '|');
                return rest.Length > 0 ? rest : lines.Skip(index + 1).FirstOrDefault();
            }
        }
        return null;
    }

    /// <summary>
    /// With a source: the value the statement names (by the words before its operator) is compared
    /// with the value after it; a statement without operator holds when the source has all its words.
    /// Without a source: both sides are compared as numbers (arithmetic allowed), dates, or quoted texts.
    /// </summary>
    private static AiAnswer Validate(AiRequestContent request, string yes, string no)
    {
        var statement = request.Question ?? string.Empty;
        if (request.HasSource && request.Lines.Count == 0)
        {
            return AiAnswer.NoAnswer("The request holds no readable text to validate the statement against");
        }
        var (left, op, right) = Split(statement);
        bool? holds;
        if (!request.HasSource)
        {
            holds = op == null ? null : Compare(Literal(left), op, Literal(right));
        }
        else if (op == null)
        {
            var text = string.Join("\n", request.Lines);
            var words = KeyWords(statement);
            holds = words.Count == 0 ? null : words.All(word => WordPattern(word).IsMatch(text));
        }
        else
        {
            // A statement about the source itself ("the file contains ...") compares its whole text.
            var subject = KeyWords(left);
            var value = subject.Count == 0 ? string.Join("\n", request.Lines) : ValueFor(subject, request.Lines);
            holds = value == null ? false : Compare(Literal(value), op, Literal(right)) ?? Compare(value, op, Unquote(right));
        }
        return holds == null
            ? AiAnswer.NoAnswer($"Nothing in the request tells whether '{statement}' holds")
            : new AiAnswer(holds.Value ? yes : no);
    }

    private static (string Left, string Op, string Right) Split(string statement)
    {
        foreach (var (word, op) in Operators)
        {
            var match = Regex.Match(statement, char.IsLetter(word[0]) ? $@"(?<!\w){word}(?!\w)" : Regex.Escape(word), RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return (statement[..match.Index].Trim(), op, statement[(match.Index + match.Length)..].Trim().TrimEnd('.', '?'));
            }
        }
        return (statement, null, null);
    }

    /// <summary>A number (an arithmetic expression is computed), a date, or a quoted text; otherwise null.</summary>
    private static object Literal(string text)
    {
        // A date has two like separators (2024-01-31, 31/12/1999) or a month name; it is no arithmetic.
        if (Regex.IsMatch(text, @"\d+([-/.])\d+\1\d+|[A-Za-z]{3}") && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date;
        }
        if (Regex.IsMatch(text, @"^[\d\s.+\-*/()]+$") && Regex.IsMatch(text, @"\d"))
        {
            try
            {
                return Convert.ToDecimal(new DataTable().Compute(text, null), CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is EvaluateException or SyntaxErrorException or FormatException or OverflowException)
            {
            }
        }
        var unquoted = Unquote(text);
        return unquoted != text ? unquoted : null;
    }

    private static string Unquote(string text) => Regex.Match(text, @"^\s*(['""])(.*)\1\s*$") is { Success: true } quoted ? quoted.Groups[2].Value : text;

    private static bool? Compare(object left, string op, object right)
    {
        if (left == null || right == null || (left.GetType() != right.GetType()))
        {
            return null;
        }
        if (left is string leftText)
        {
            var rightText = (string)right;
            return op switch
            {
                "contains" => leftText.Contains(rightText, StringComparison.OrdinalIgnoreCase),
                "!contains" => !leftText.Contains(rightText, StringComparison.OrdinalIgnoreCase),
                "starts" => leftText.StartsWith(rightText, StringComparison.OrdinalIgnoreCase),
                "ends" => leftText.EndsWith(rightText, StringComparison.OrdinalIgnoreCase),
                "==" => string.Equals(leftText.Trim(), rightText.Trim(), StringComparison.OrdinalIgnoreCase),
                "!=" => !string.Equals(leftText.Trim(), rightText.Trim(), StringComparison.OrdinalIgnoreCase),
                _ => null
            };
        }
        var order = ((IComparable)left).CompareTo(right);
        return op switch
        {
            "==" => order == 0,
            "!=" => order != 0,
            ">" => order > 0,
            ">=" => order >= 0,
            "<" => order < 0,
            "<=" => order <= 0,
            _ => null
        };
    }

    /// <summary>
    /// A date counted from today ("today", "tomorrow", "yesterday", "3 days ago", "in 2 weeks", "5 days from
    /// today") in the date format of the defaults, or the value of an arithmetic expression in the request
    /// ("plus", "minus", "times", "divided by" read as operators).
    /// </summary>
    private static AiAnswer CreateValue(AiRequestContent request)
    {
        var query = request.Question ?? string.Empty;
        var format = Regex.Match(request.Block("defaults") ?? string.Empty, @"Date format[^']*'([^']+)'").Groups[1].Value;
        var date = Regex.Match(query, @"\b(today|tomorrow|yesterday)\b|\bin (\d+) (day|week|month|year)s?\b|\b(\d+) (day|week|month|year)s? (ago|before today|from (?:now|today)|after today|later)\b", RegexOptions.IgnoreCase);
        if (date.Success)
        {
            var day = date.Groups[1].Value.ToLowerInvariant() switch
            {
                "today" => DateTime.Today,
                "tomorrow" => DateTime.Today.AddDays(1),
                "yesterday" => DateTime.Today.AddDays(-1),
                _ when date.Groups[2].Success => Add(date.Groups[3].Value, int.Parse(date.Groups[2].Value)),
                _ => Add(date.Groups[5].Value, date.Groups[6].Value.ToLowerInvariant() is "ago" or "before today" ? -int.Parse(date.Groups[4].Value) : int.Parse(date.Groups[4].Value))
            };
            return new AiAnswer(day.ToString(format.Length > 0 ? format : "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        var arithmetic = Regex.Replace(query, @"\bplus\b", "+", RegexOptions.IgnoreCase);
        arithmetic = Regex.Replace(arithmetic, @"\bminus\b", "-", RegexOptions.IgnoreCase);
        arithmetic = Regex.Replace(arithmetic, @"\b(times|multiplied by)\b", "*", RegexOptions.IgnoreCase);
        arithmetic = Regex.Replace(arithmetic, @"\bdivided by\b", "/", RegexOptions.IgnoreCase);
        var expression = Regex.Match(arithmetic, @"[(\s]*-?\d+(\.\d+)?[)\s]*([-+*/][(\s]*-?\d+(\.\d+)?[)\s]*)+");
        if (expression.Success && Literal(expression.Value.Trim()) is decimal number)
        {
            return new AiAnswer(number.ToString("0.##########", CultureInfo.InvariantCulture));
        }
        return AiAnswer.NoAnswer($"The request '{query}' says no way to create a value");
    }

    private static DateTime Add(string unit, int count) => unit.ToLowerInvariant() switch
    {
        "day" => DateTime.Today.AddDays(count),
        "week" => DateTime.Today.AddDays(7 * count),
        "month" => DateTime.Today.AddMonths(count),
        _ => DateTime.Today.AddYears(count)
    };

    /// <summary>
    /// The innermost element whose text, or one of its labelling attributes, holds all the words:
    /// by its id, else by its tag and text, else by its tag and that attribute.
    /// </summary>
    private static AiAnswer FindXpath(AiRequestContent request, Func<string, string> shape)
    {
        var words = KeyWords(request.Question);
        foreach (var html in words.Count > 0 ? request.Htmls : new List<string>())
        {
            var document = new HtmlDocument();
            document.LoadHtml(html);
            var found = document.DocumentNode.Descendants()
                .Where(node => node.NodeType == HtmlNodeType.Element && node.Name is not ("script" or "style" or "html" or "body"))
                .Where(node => words.All(word => WordPattern(word).IsMatch(Label(node))))
                .ToList();
            var element = found.FirstOrDefault(node => !node.Descendants().Intersect(found).Any());
            if (element != null)
            {
                var text = Regex.Replace(HtmlEntity.DeEntitize(element.InnerText), @"\s+", " ").Trim();
                var attribute = element.Attributes.FirstOrDefault(a => a.Name != "id" && words.All(word => WordPattern(word).IsMatch(a.Value)));
                var xpath = element.Id.Length > 0 ? $"//*[@id='{element.Id}']"
                    : text.Length > 0 && !text.Contains('\'') ? $"//{element.Name}[normalize-space(.)='{text}']"
                    : attribute != null && !attribute.Value.Contains('\'') ? $"//{element.Name}[@{attribute.Name}='{attribute.Value}']"
                    : element.XPath;
                return new AiAnswer(shape(xpath));
            }
        }
        return AiAnswer.NoAnswer($"No element for '{request.Question}' in the given HTML");
    }

    private static string Label(HtmlNode node) => string.Join(" ", new[] { HtmlEntity.DeEntitize(node.InnerText) }
        .Concat(new[] { "aria-label", "placeholder", "title", "value", "name", "alt", "id" }.Select(name => node.GetAttributeValue(name, string.Empty))));

    /// <summary>The quoted phrases and the other words of the text, without the words every request has.</summary>
    private static List<string> KeyWords(string text)
    {
        text ??= string.Empty;
        var phrases = Regex.Matches(text, @"['""]([^'""]+)['""]").Select(match => match.Groups[1].Value).ToList();
        var rest = Regex.Replace(text, @"['""][^'""]+['""]", " ");
        return phrases.Concat(Regex.Matches(rest, @"[\w][\w.\-]*").Select(match => match.Value.TrimEnd('.', '-'))
            .Where(word => !StopWords.Contains(word))).ToList();
    }

    private static Regex WordPattern(string word) => new($@"(?<!\w){Regex.Escape(word)}(?!\w)", RegexOptions.IgnoreCase);
}
