/*
 * Checks how command parameter classes bind a list of script variables. Each variable fills the
 * property with the same name after it is parsed by its declared type. Parameters in braces are
 * replaced first, and expression variables bind through their calculated value. Every variable
 * also ends up in the Variables map. A variable that fails to parse stops binding, sets an error
 * message and leaves later properties at their defaults, while API call parameters are split by
 * name prefix into header, body and response dictionaries.
 */
using PlayerLogic.Commands;
using TelraVan.Player.PlayableScript;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class CommandParamsTests
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so parameters added in one test
    /// do not reach another.
    /// </summary>
    private readonly FakePlayParameters parameters = new();

    /// <summary>
    /// Builds a variable that is not an expression; the type defaults to String, so only the typed
    /// cases pass one.
    /// </summary>
    private static PlayableScriptVariable Variable(string name, string value, PlayableScriptVariableType type = PlayableScriptVariableType.String) =>
        new() { Name = name, Value = value, TypeAsEnum = type };

    [Fact]
    public void VariablesBindToPropertiesOfTheirNameAndType()
    {
        // App resolves to Calc, so '{App} window' binds as 'Calc window'.
        parameters.AddParameter("App", "Calc", null);
        // An expression binds through CalculatedValue rather than Value: '{App}' would give Calc,
        // but ElementName is asserted as OK.
        var expression = new PlayableScriptVariable { Name = "ElementName", Value = "{App}", IsExpression = true, CalculatedValue = "OK" };

        var bound = new WindowsApplicationSetCheckboxCommandParams(parameters, new[]
        {
            Variable("WindowTitle", "{App} window"),
            Variable("Checked", "True", PlayableScriptVariableType.Bool),
            expression,
            Variable("Extra", "3", PlayableScriptVariableType.Int)
        });

        Assert.False(bound.HasInvalidParameters);
        Assert.Equal(("Calc window", true, "OK"), (bound.WindowTitle, bound.Checked, bound.ElementName));
        // Extra has no matching property, yet it is kept in Variables and converted to the int 3
        // by its Int type; the count of 4 shows that no variable is dropped.
        Assert.Equal(3, bound.Variables["Extra"]);
        Assert.Equal(4, bound.Variables.Count);
    }

    [Theory]
    [InlineData(PlayableScriptVariableType.Int, "x1", "Invalid integer value x1 for variable 'Level'")]
    [InlineData(PlayableScriptVariableType.Bool, "yes", "Invalid boolean value yes for variable 'Level'")]
    [InlineData((PlayableScriptVariableType)7, "a", "Type '7' is not supported for variable 'Level'")]
    public void AnInvalidVariableStopsBindingWithAMessage(PlayableScriptVariableType type, string value, string expectedMessage)
    {
        // Level comes first and fails, so Seconds, listed after it, is never bound and stays 0.
        var bound = new WaitCommandParams(parameters, new[] { Variable("Level", value, type), Variable("Seconds", "4", PlayableScriptVariableType.Int) });

        Assert.True(bound.HasInvalidParameters);
        Assert.Equal(expectedMessage, bound.ErrorMessage);
        Assert.Equal(0, bound.Seconds);
    }

    [Fact]
    public void ApiCallVariablesAreGroupedByPrefix()
    {
        var bound = new ApiCallCommandParams(parameters, new[]
        {
            Variable("ApiUrl", "http://127.0.0.1/items"),
            Variable("ApiBodyType", "Form-Data"),
            Variable("ApiBody", "raw text"),
            Variable("ApiHeaderAccept", "application/json"),
            Variable("ApiBodyName", "pen"),
            Variable("ApiResponseParameterId", "$.id")
        });

        // Prefixes are stripped: ApiHeaderAccept gives header Accept, ApiBodyName gives body pair
        // Name and ApiResponseParameterId gives Id. The headers also carry UsingSensitiveData as
        // False although no variable set it. ApiUrl, ApiBodyType and ApiBody are not grouped.
        Assert.Equal(new Dictionary<string, string> { ["Accept"] = "application/json", ["UsingSensitiveData"] = "False" }, bound.ApiHeaders);
        Assert.Equal(new Dictionary<string, string> { ["Name"] = "pen" }, bound.ApiBodyPairs);
        Assert.Equal(new Dictionary<string, string> { ["Id"] = "$.id" }, bound.ApiResponseParameters);
    }

    [Theory]
    [InlineData("raw", ApiBodyTypes.Raw)]
    [InlineData("X-WWW-FORM-URLENCODED", ApiBodyTypes.FormUrlEncoded)]
    [InlineData("form-data", ApiBodyTypes.MultipartFormData)]
    [InlineData("json", ApiBodyTypes.None)]
    [InlineData("", ApiBodyTypes.None)]
    public void ApiBodyTypeIsReadWithoutRegardToCase(string bodyType, ApiBodyTypes expected)
    {
        // Matching ignores case; any other text, including empty, gives None.
        Assert.Equal(expected, new ApiCallCommandParams(parameters, new[] { Variable("ApiBodyType", bodyType) }).BodyType);
    }
}
