namespace Cyvovel.Infra.Utils;

public static class KeyUtils
{
    /// <summary>
    /// The bare name of a recorded key: trimmed, without enclosing braces, and in lower case when it is a
    /// key name rather than a single character. "{Enter}" gives "enter", "Ctrl" gives "ctrl", "A" stays "A".
    /// </summary>
    public static string GetRawKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        var rawKey = key.Trim();
        if (rawKey.Length > 2 && rawKey.StartsWith('{') && rawKey.EndsWith('}'))
        {
            rawKey = rawKey.Substring(1, rawKey.Length - 2).Trim();
        }

        return rawKey.Length > 1 ? rawKey.ToLowerInvariant() : rawKey;
    }
}
