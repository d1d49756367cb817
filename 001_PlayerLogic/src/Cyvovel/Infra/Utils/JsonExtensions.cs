using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvovel.Infra.Utils;

/// <summary>
/// Checks and reads JSON text.
/// </summary>
public static class JsonExtensions
{
    // Date-like strings stay text rather than being turned into dates and formatted again.
    private static readonly JsonSerializerSettings Settings = new() { DateParseHandling = DateParseHandling.None };

    public static bool IsValidJson(this string json)
    {
        try
        {
            JsonConvert.DeserializeObject<JToken>(json, Settings);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fills each key of <paramref name="nodeValues"/>, a JSON path such as "data.items[0].id", with the
    /// value found there (a value as its text, an object or array as compact JSON). Stops at the first
    /// path that is not found and returns it in <paramref name="nodePath"/>.
    /// </summary>
    public static bool TryGetNodeValues(this string json, IDictionary<string, string> nodeValues,
        out string errorMessage, out string nodePath)
    {
        errorMessage = null;
        nodePath = null;
        JToken root;
        try
        {
            root = JsonConvert.DeserializeObject<JToken>(json, Settings);
        }
        catch (JsonException ex)
        {
            errorMessage = ex.Message;
            return false;
        }

        foreach (var path in nodeValues.Keys.ToList())
        {
            var token = root.SelectToken(path);
            if (token == null)
            {
                errorMessage = $"No value found at '{path}'";
                nodePath = path;
                return false;
            }

            nodeValues[path] = token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
        }

        return true;
    }
}
