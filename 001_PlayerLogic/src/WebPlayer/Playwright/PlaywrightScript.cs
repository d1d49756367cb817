using System.Linq;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Normalizes the JavaScript snippets test steps carry into something the recorder's
/// <c>EvaluateAsync</c> will run.
///
/// <para>
/// Selenium's <c>ExecuteScript</c> accepts a bare list of statements and wraps them in a
/// function. Wrapping here does the same for Playwright, so authors need not know which driver
/// will run the script.
/// </para>
/// </summary>
public static class PlaywrightScript
{
    /// <summary>
    /// <paramref name="script"/> as a function — the shape Playwright takes for a page script with
    /// no arguments.
    /// </summary>
    public static string Wrap(string script)
    {
        // A blank or null script is never taken for a function, so it becomes "() => {  }" or "()
        // => {  }" with an empty body; a script is not trimmed here, so leading whitespace before
        // "function" or an arrow head makes it wrapped again.
        return IsAlreadyAFunction(script) ? script : "() => { " + script + " }";
    }

    /// <summary>
    /// <paramref name="expression"/> as a predicate: an expression that is already a function is
    /// returned as it is, anything else is wrapped in an arrow function returning its value.
    /// </summary>
    public static string AsPredicate(string expression)
    {
        var trimmed = (expression ?? string.Empty).Trim();
        // Null becomes an empty string, giving "() => ()". Example: "x > 1" becomes "() => (x >
        // 1)", while "el => el.checked" is returned unchanged.
        return IsAlreadyAFunction(trimmed) ? trimmed : "() => (" + trimmed + ")";
    }

    /// <summary>
    /// <paramref name="script"/> as a function of an element — Selenium's
    /// <c>ExecuteScript(script, element)</c> convention, where the element is referenced as
    /// <c>arguments[0]</c>.
    /// </summary>
    public static string WrapWithElement(string script)
    {
        // Declaring a local named arguments shadows the function's own, so Selenium-style
        // arguments[0] resolves to the element passed in.
        return "(el) => { const arguments = [el]; " + script + " }";
    }

    private static bool IsAlreadyAFunction(string script)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            return false;
        }

        // Only a prefix check: a statement list that merely starts with a word such as
        // "functionCall()" is also taken as a function and left unwrapped.
        if (script.StartsWith("function", System.StringComparison.Ordinal) ||
            script.StartsWith("async", System.StringComparison.Ordinal))
        {
            return true;
        }

        var arrow = script.IndexOf("=>", System.StringComparison.Ordinal);
        // Zero means the text starts with "=>", which has no parameter head, so it is not treated
        // as an arrow function.
        if (arrow <= 0)
        {
            return false;
        }

        var head = script[..arrow].TrimEnd();
        // Accepts "(a, b) => ..." and "x => ...". A statement list containing "=>" later, e.g.
        // "f(); g(x => x)", has head "f(); g(x" and is wrapped.
        return head.EndsWith(")", System.StringComparison.Ordinal) || IsIdentifier(head);
    }

    private static bool IsIdentifier(string text)
    {
        // An empty head, or one starting with a digit, is not an identifier; letters, digits, '_'
        // and '$' are the only characters allowed.
        return text.Length > 0 && !char.IsDigit(text[0]) && text.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$');
    }
}
