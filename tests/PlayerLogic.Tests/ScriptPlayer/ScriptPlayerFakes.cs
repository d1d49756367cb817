using System.Globalization;
using Cyvovel.Infra.Interfaces;
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Tests.ScriptPlayer;

/// <summary>
/// Run parameters referred to as "{Name}"; nothing in the library implements IPlayParameters yet.
/// </summary>
internal sealed class FakePlayParameters : IPlayParameters
{
    public Dictionary<string, string> Values { get; } = new();

    public void AddParameter(string name, string value, string format) => Values[name] = value;

    public bool IsContainsParameters(string text) => Values.Keys.Any(name => text.Contains("{" + name + "}"));

    public Tuple<string, bool> ReplaceVariableParameters(string text, bool isExpression)
    {
        var replaced = Values.Aggregate(text, (current, pair) => current.Replace("{" + pair.Key + "}", pair.Value));
        return Tuple.Create(replaced, replaced != text);
    }
}

internal sealed record FakeSystemSettings(string DateFormat, string TimeFormat = null) : ISystemSettings;

internal static class ScriptPlayerTestData
{
    /// <summary>
    /// Runs the action in a culture whose short date pattern is day first, whatever the machine's culture.
    /// </summary>
    public static T InDayFirstCulture<T>(Func<T> action)
    {
        var previous = CultureInfo.CurrentCulture;
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
        CultureInfo.CurrentCulture = culture;
        try
        {
            return action();
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    /// <summary>
    /// Variables from "Name=Value;Name2=Value2"; "~" stands for a null value.
    /// </summary>
    public static List<PlayableScriptVariable> Variables(string spec)
    {
        return (spec ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Select(pair => new PlayableScriptVariable { Name = pair[0], Value = pair[1] == "~" ? null : pair[1] })
            .ToList();
    }
}
