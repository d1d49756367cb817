using TelraVan.Player.PlayableScript;
using System.Text;
using System.Text.RegularExpressions;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// <para>
/// Deciding whether the element under a recorded point is the element the instruction was
/// recorded against.
/// </para>
/// <para>
/// A failure says WHAT differed, because a bare "no" is of no use on a run that failed for
/// any other reason. A tag difference is reported with extra weight: a wrapper carries the
/// same text as its child, so an exact text match over the top of different tags is a
/// containing node.
/// </para>
/// </summary>
public static class RecordedElementMatch
{
    /// <summary>Partial text matches count at or above this.</summary>
    public const double TextSimilarityThreshold = 60.0;

    /// <summary>A reason inlines a recorded value; clipped so the log line stays short.</summary>
    private const int ReasonValueLength = 60;

    /// <summary>
    /// The element under the recorded position. Empty fields mean the browser had nothing
    /// at all there, or the element could not be read back.
    /// </summary>
    public sealed record ProbedElement(
        string TagName,
        string Id,
        string Name,
        string Type,
        string Text,
        string ContentEditable,
        string Role);

    /// <param name="IsMatch">Whether the recorded element was found.</param>
    /// <param name="Reason">Why, including what was found and what was recorded.</param>
    public sealed record Verdict(bool IsMatch, string Reason);

    /// <summary>
    /// Decides whether <paramref name="found"/> is the element the instruction was recorded
    /// against. <paramref name="found"/> is null when the browser had nothing at the point.
    /// </summary>
    public static Verdict Decide(ProbedElement found, PlayableScriptWebInstruction instruction)
    {
        // A missing element is a verdict, not an error; a missing instruction is a caller error
        // and throws.
        if (found is null)
        {
            return new Verdict(false, "No element at the recorded point.");
        }

        if (instruction is null)
        {
            throw new ArgumentNullException(nameof(instruction));
        }

        // With no text on either side, only the other attributes can decide.
        string recordedText = instruction.DomElementText ?? string.Empty;
        string foundText = found.Text ?? string.Empty;

        if (recordedText.Length == 0 && foundText.Length == 0)
        {
            return CompareByOtherAttributes(found, instruction);
        }

        string normalisedFound = NormaliseText(foundText);
        string normalisedRecorded = NormaliseText(recordedText);

        // Two texts that normalise to empty are not an exact match here; they fall through to the
        // attribute comparison.
        if (normalisedFound == normalisedRecorded && normalisedRecorded.Length > 0)
        {
            return TagMatchesIfRecorded(found, instruction)
                ? new Verdict(true, "Exact text match.")
                : new Verdict(false,
                    $"Exact text match but tag mismatch: found='{found.TagName}' " +
                    $"vs recorded='{Lower(instruction.DomElementTagName)}' (likely a wrapper element).");
        }

        // Reached after an exact match is ruled out, so similarity here is always below 100.
        if (normalisedRecorded.Length > 0 && normalisedFound.Length > 0)
        {
            double similarity = TextSimilarity(normalisedFound, normalisedRecorded);

            if (similarity >= TextSimilarityThreshold)
            {
                return TagMatchesIfRecorded(found, instruction)
                    ? new Verdict(true, $"Partial text match ({similarity:F1}%).")
                    : new Verdict(false,
                        $"Partial text match ({similarity:F1}%) but tag mismatch: found='{found.TagName}' " +
                        $"vs recorded='{Lower(instruction.DomElementTagName)}'.");
            }
        }

        // With no recorded text, the selected value, then any variable that could carry what
        // is typed. A match names where it came from, so a run that finds the wrong control
        // says which value led it there.
        if (recordedText.Length == 0 && normalisedFound.Length > 0 &&
            MatchesAlternativeText(normalisedFound, instruction, out string via) &&
            TagMatchesIfRecorded(found, instruction))
        {
            return new Verdict(true, $"Matched recorded {via}.");
        }

        return CompareByOtherAttributes(found, instruction);
    }

    /// <summary>
    /// Id, name, type, then a template fallback. A recorded tag that differs from the found
    /// one is a miss by itself.
    /// </summary>
    private static Verdict CompareByOtherAttributes(ProbedElement found, PlayableScriptWebInstruction instruction)
    {
        string foundTag = Lower(found.TagName);
        string recordedTag = Lower(instruction.DomElementTagName);
        string foundId = found.Id ?? string.Empty;
        string recordedId = instruction.DomElementId ?? string.Empty;
        string foundName = found.Name ?? string.Empty;
        string recordedName = instruction.DomElementName ?? string.Empty;
        string foundType = found.Type ?? string.Empty;
        string recordedType = instruction.DomElementType ?? string.Empty;

        // Checked before id and name, so an id match on a different tag is still a miss.
        if (recordedTag.Length > 0 && foundTag != recordedTag)
        {
            return new Verdict(false, $"Tag mismatch: found='{foundTag}' vs recorded='{recordedTag}'.");
        }

        if (recordedId.Length > 0 && foundId.Length > 0 && foundId == recordedId)
        {
            return new Verdict(true, "Id match.");
        }

        if (recordedName.Length > 0 && foundName.Length > 0 && foundName == recordedName)
        {
            return new Verdict(true, "Name match.");
        }

        // Both tags are equal at this point whenever a tag was recorded; with none recorded, the
        // found tag must also be empty.
        if (recordedType.Length > 0 && foundType.Length > 0 && foundType == recordedType && foundTag == recordedTag)
        {
            return new Verdict(true, "Type match with the same tag.");
        }

        // A template instruction records nothing to compare — its value is typed at run
        // time, so there is no id, name, tag or type to match. A match names the recorded
        // value it came from.
        if (recordedTag.Length == 0 && recordedId.Length == 0 && recordedName.Length == 0 && recordedType.Length == 0)
        {
            if (NormaliseText(found.Text ?? string.Empty) is { Length: > 0 } normalised &&
                MatchesAlternativeText(normalised, instruction, out string via))
            {
                return new Verdict(true, $"Template instruction matched recorded {via}.");
            }

            // Typing into any editable control is accepted without comparing text, since the value
            // is supplied at run time.
            if (instruction.ActionType == PlayableScriptWebActionType.Type && IsInputLike(found))
            {
                return new Verdict(true, $"Template input instruction and '{foundTag}' is editable.");
            }

            return new Verdict(false,
                $"Template instruction: no recorded value matched and '{foundTag}' is not editable " +
                $"(ActionType={instruction.ActionType}).");
        }

        return new Verdict(false, BuildMismatchReason(found, instruction));
    }

    /// <summary>
    /// What was found, then what was recorded.
    /// </summary>
    private static string BuildMismatchReason(ProbedElement found, PlayableScriptWebInstruction instruction)
    {
        var reason = new StringBuilder("No recorded attribute matched. ");
        reason.Append($"Found tag='{Lower(found.TagName)}'");

        if (!string.IsNullOrEmpty(found.Id))
        {
            reason.Append($", id='{Truncate(found.Id, ReasonValueLength)}'");
        }

        if (!string.IsNullOrEmpty(found.Text))
        {
            reason.Append($", text='{Truncate(found.Text, ReasonValueLength)}'");
        }

        reason.Append($"; recorded tag='{Lower(instruction.DomElementTagName)}'");

        if (!string.IsNullOrEmpty(instruction.DomElementId))
        {
            reason.Append($", id='{Truncate(instruction.DomElementId, ReasonValueLength)}'");
        }

        if (!string.IsNullOrEmpty(instruction.DomElementText))
        {
            reason.Append($", text='{Truncate(instruction.DomElementText, ReasonValueLength)}'");
        }

        reason.Append('.');
        return reason.ToString();
    }

    /// <summary>
    /// A match on the recorded selected value, then any variable — their value is what a run
    /// would type. Only a similar match counts, never a mere containment: a variable like
    /// "a" is a substring of most text and would claim almost any element. Which is also
    /// why variable names are never searched for as text.
    /// </summary>
    private static bool MatchesAlternativeText(
        string normalisedFoundText,
        PlayableScriptWebInstruction instruction,
        out string via)
    {
        via = string.Empty;

        // The recorder stores the choice made in a select as SelectedValue.
        if (!string.IsNullOrEmpty(instruction.SelectedValue))
        {
            string normalisedSelected = NormaliseText(instruction.SelectedValue);
            if (normalisedSelected.Length > 0 && TextSimilarity(normalisedFoundText, normalisedSelected) >= TextSimilarityThreshold)
            {
                via = "SelectedValue";
                return true;
            }
        }

        // The first variable at or above the threshold wins, so variable order decides which name
        // is reported.
        foreach (PlayableScriptVariable variable in instruction.Variables ?? [])
        {
            string normalisedValue = NormaliseText(variable?.Value ?? string.Empty);
            if (normalisedValue.Length > 0 && TextSimilarity(normalisedFoundText, normalisedValue) >= TextSimilarityThreshold)
            {
                // The null-forgiving operator holds because a null variable normalises to empty
                // and fails the length check.
                via = $"variable '{variable!.Name}'";
                return true;
            }
        }

        return false;
    }

    /// <summary>An instruction with no recorded tag leaves the tag open.</summary>
    private static bool TagMatchesIfRecorded(ProbedElement found, PlayableScriptWebInstruction instruction)
    {
        string recordedTag = Lower(instruction.DomElementTagName);
        return recordedTag.Length == 0 || Lower(found.TagName) == recordedTag;
    }

    private static bool IsInputLike(ProbedElement found)
    {
        string tag = Lower(found.TagName);
        if (tag is "input" or "textarea" or "select")
        {
            return true;
        }

        // contenteditable="" and "true" both mean editable.
        string contentEditable = found.ContentEditable;
        // A null attribute means none was read; any other value but "false" or "inherit",
        // including unknown values, counts as editable.
        if (contentEditable is not null && contentEditable != "false" && contentEditable != "inherit")
        {
            return true;
        }

        string role = Lower(found.Role);
        return role is "textbox" or "combobox" or "searchbox" or "spinbutton" or "listbox";
    }

    // ------------------------------------------------------------------ text

    /// <summary>
    /// Whitespace runs to one space, &amp;nbsp; as a space, and case folded. Both sides are
    /// collapsed this way; left alone, "Save" would never equal "  Save &amp;nbsp;" taken
    /// from the DOM.
    /// </summary>
    public static string NormaliseText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The literal entity text is replaced, not the non-breaking space character; that
        // character is still matched by the \s+ pattern below.
        string result = text.Replace("&nbsp;", " ");
        result = Whitespace.Replace(result, " ");
        return result.Trim().ToLowerInvariant();
    }

    /// <summary>0 to 100, edit distance against the longer string.</summary>
    public static double TextSimilarity(string first, string second)
    {
        if (string.IsNullOrEmpty(first) && string.IsNullOrEmpty(second))
        {
            return 100.0;
        }

        if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
        {
            return 0.0;
        }

        int distance = LevenshteinDistance(first, second);
        int longest = Math.Max(first.Length, second.Length);
        // Example: "save" against "saved" is distance 1 over length 5, so 80%.
        double similarity = (1.0 - (double)distance / longest) * 100.0;

        // The clamp only guards rounding; distance never exceeds the longer length.
        return Math.Max(0.0, Math.Min(100.0, similarity));
    }

    /// <summary>Classic edit distance: the cheapest run of insertions, deletions and substitutions.</summary>
    private static int LevenshteinDistance(string first, string second)
    {
        // Memory grows with the product of both lengths, so very long DOM text costs
        // quadratically.
        int[,] matrix = new int[first.Length + 1, second.Length + 1];

        for (int i = 0; i <= first.Length; i++)
        {
            matrix[i, 0] = i;
        }

        for (int j = 0; j <= second.Length; j++)
        {
            matrix[0, j] = j;
        }

        for (int i = 1; i <= first.Length; i++)
        {
            for (int j = 1; j <= second.Length; j++)
            {
                int cost = first[i - 1] == second[j - 1] ? 0 : 1;

                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[first.Length, second.Length];
    }

    private static string Lower(string value)
    {
        return value?.ToLowerInvariant() ?? string.Empty;
    }

    private static string Truncate(string value, int maxLength)
    {
        // A clipped value ends in "...", so it can run three characters past the limit.
        return string.IsNullOrEmpty(value) || value.Length <= maxLength
            ? value ?? string.Empty
            : value[..maxLength] + "...";
    }

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
}
