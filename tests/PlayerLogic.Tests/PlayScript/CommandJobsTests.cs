/*
 * Plays one or a few instructions through PlayScript for the wait, evaluate, validate, file,
 * environment, API, MFA, script and skip commands, and checks each printed line. CommandJobScripts
 * writes the instructions as a JSON array to a temp file, lets Program.Play print into a
 * StringWriter, and returns the non-empty lines. Each variable is a JSON object of name, value,
 * type and whether the value is an expression. A later Evaluate can read a variable that an
 * earlier command set. Most cases pair a working input with a malformed one to check the error
 * text.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using PlayScript;
using Xunit;
using static PlayerLogic.Tests.PlayScript.CommandJobScripts;

namespace PlayerLogic.Tests.PlayScript;

/// <summary>Command jobs played from a script file through PlayScript, each with a mistake its code checks.</summary>
public class CommandJobsTests
{
    [Theory]
    [InlineData("1", "1 Passed")]
    [InlineData("-1", "1 Error The parameter value '-1' is invalid.")]
    public async Task WaitWaitsItsSeconds(string seconds, string printed)
    {
        var stopwatch = Stopwatch.StartNew();
        // A negative Seconds is an error, and the elapsed check then requires no wait.
        Assert.Equal([printed], await Play(Command("WaitCommand", Variable("Seconds", seconds, "Int"))));
        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(Math.Max(0, int.Parse(seconds))));
    }

    [Theory]
    [InlineData("\"ab\" + 6 * 7", "String", true, "1 OK ab42")]
    [InlineData("six", "Int", false, "1 Error Invalid integer value six for variable 'Expression'")]
    [InlineData("6 *", "String", true, "1 Error Failed to resolve expression: Expected expression")]
    public async Task EvaluateGivesTheValueOfItsExpression(string expression, string type, bool isExpression, string printed)
    {
        // With IsExpression true the text is evaluated as an expression; "six" typed Int and not
        // an expression fails conversion and gives the integer error.
        Assert.Equal([printed], await Play(Command("EvaluateCommand", Variable("Expression", expression, type, isExpression))));
    }

    [Theory]
    [InlineData("2 > 1", true, "1 Passed")]
    [InlineData("2 < 1", true, "1 Failed The expression was evaluated as false.")]
    [InlineData("maybe", false, "1 Error Invalid boolean value maybe for variable 'Expression'")]
    public async Task ValidatePassesOnlyATrueExpression(string expression, bool isExpression, string printed)
    {
        Assert.Equal([printed], await Play(Command("ValidateCommand", Variable("Expression", expression, "Bool", isExpression))));
    }

    [Theory]
    [InlineData("here.txt", "1 Success")]
    [InlineData("gone.txt", "1 Error File doesn't exist")]
    public async Task CheckFileExistsFindsOnlyAnExistingFile(string fileName, string printed)
    {
        // Only here.txt is written, so gone.txt in the same folder doesn't exist.
        var folder = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "here.txt"), "here");
        Assert.Equal([printed], await Play(Command("CheckFileExistsCommand", Variable("Path", Path.Combine(folder, fileName)))));
    }

    /// <summary>Creating and reading user environment variables needs Windows; a missing one is an error everywhere.</summary>
    [Theory]
    [InlineData("UseExisting", "String", "1 Error Environment variable 'CommandJobsUnsetVariable' not found")]
    [InlineData("Delete", "String", "1 Error Environment variable 'CommandJobsUnsetVariable' not found")]
    [InlineData("Delete", "Int", "1 Error Invalid integer value Delete for variable 'Type'")]
    public async Task EnvironmentVariableOfAMissingNameOrWithAnInvalidTypeIsAnError(string commandType, string typeOfType, string printed)
    {
        // A Type value of "Delete" typed Int can't be parsed and gives the integer error for Type
        // instead of a lookup.
        Assert.Equal([printed], await Play(Command("EnvironmentVariableCommand",
            Variable("Type", commandType, typeOfType), Variable("Name", "CommandJobsUnsetVariable"), Variable("Value", "Got"))));
    }

    [Fact]
    public async Task ApiCallSendsGetAndPostAndPutsResponseValuesIntoVariables()
    {
        // Answers with what it received: method, path and query, the X-Token header and the JSON body.
        var (url, listener) = LocalHttp.Serve(async request =>
        {
            // The request body is read whole, and an empty body is echoed as null.
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            var answer = new JObject
            {
                ["method"] = request.HttpMethod, ["path"] = request.RawUrl, ["token"] = request.Headers["X-Token"],
                ["contentType"] = request.ContentType, ["body"] = body.Length > 0 ? JToken.Parse(body) : null
            };
            return ("application/json", answer.ToString());
        });
        using var serving = listener;

        // Headers go in variables named ApiHeader plus the header name. Response values go in
        // ApiResponseParameter plus the target variable, with a dotted path into the JSON answer,
        // so body.name reads name from the echoed body.
        var lines = await Play(
            Command("ApiCallCommand", Variable("ApiUrl", url + "orders?id=7"), Variable("ApiHttpMethod", "GET"),
                Variable("ApiHeaderX-Token", "abc"), Variable("ApiResponseParameterGetPath", "path"), Variable("ApiResponseParameterGetToken", "token")),
            Evaluate("GetPath + \" \" + GetToken"),
            Command("ApiCallCommand", Variable("ApiUrl", url + "orders"), Variable("ApiHttpMethod", "POST"),
                Variable("ApiBodyType", "raw"), Variable("ApiBody", "{\"name\":\"Ada\",\"count\":2}"),
                Variable("ApiHeaderContent-Type", "application/json"), Variable("ApiHeaderX-Token", "xyz"),
                Variable("ApiResponseParameterPostName", "body.name"), Variable("ApiResponseParameterPostToken", "token"),
                Variable("ApiResponseParameterPostType", "contentType"), Variable("ApiResponseParameterPostMethod", "method")),
            Evaluate("PostMethod + \" \" + PostName + \" \" + PostToken + \" \" + PostType"),
            Command("ApiCallCommand", Variable("ApiUrl", url), Variable("ApiHttpMethod", "GET"),
                Variable("ApiResponseParameterMissing", "no.such.value")));

        // A path that isn't in the answer gives an error naming the variable in braces.
        Assert.Equal(["1 Passed", "2 OK /orders?id=7 abc", "3 Passed", "4 OK POST Ada xyz application/json", "5 Error Error getting value for parameter {Missing}"], lines);
    }

    [Fact]
    public async Task MfaCodeFromASecretGoesIntoItsVariable()
    {
        // RFC 6238's SHA1 secret "12345678901234567890", in Base32.
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var lines = await Play(
            Command("MfaCodeQrCommand", Variable("Secret", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"), Variable("ParameterName", "Code")),
            Evaluate("Code"),
            Command("MfaCodeQrCommand", Variable("Secret", "not base32!"), Variable("ParameterName", "Code")));
        var after = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;

        // Instruction 1 prints OK without the code, and the secret that isn't valid Base32 gives
        // the error.
        Assert.Equal(["1 OK", "3 Error Error generating MFA code"], [lines[0], lines[2]]);
        Assert.Contains(lines[1], new[] { before, after }.Select(step => $"2 OK {Totp("12345678901234567890"u8.ToArray(), step)}"));
    }

    /// <summary>
    /// Builds the expected six-digit code: HMAC-SHA1 over the step as a big-endian 8-byte counter,
    /// then four bytes read at the offset given by the last hash byte's low four bits, with the top
    /// bit cleared, taken modulo 1 000 000 and zero-padded.
    /// </summary>
    private static string Totp(byte[] key, long step)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(key, counter);
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }

    [Theory]
    [InlineData("return (int)Variables[\"Factor\"] * 7;", "1 Passed 42")]
    [InlineData("return 6 *;", "1 Error (1,11): error CS1525: Invalid expression term ';'")]
    [InlineData("throw new InvalidOperationException(\"no stock\");", "1 Error no stock")]
    public async Task RunScriptRunsItsCSharpCode(string code, string printed)
    {
        // Factor is a second Int variable the code reads through Variables; a compile error prints
        // its position and code, and a thrown exception prints its message.
        Assert.Equal([printed], await Play(Command("RunScriptCommand", Variable("Code", code), Variable("Factor", "6", "Int"))));
    }

    [Fact]
    public async Task SkipInstructionSkipsTheNextInstructionWhenItsExpressionIsTrue()
    {
        // A true expression marks the next instruction Skipped, so the invalid wait in instruction
        // 2 never runs; a false one lets instruction 4 play.
        var lines = await Play(
            Command("SkipInstructionCommand", Variable("Expression", "1 == 1", "Bool", true)),
            Command("WaitCommand", Variable("Seconds", "-1", "Int")),
            Command("SkipInstructionCommand", Variable("Expression", "1 == 2", "Bool", true)),
            Evaluate("\"played\""),
            Command("SkipInstructionCommand", Variable("Expression", "maybe", "Bool")));

        // "maybe" given without IsExpression can't become a Bool, which gives the parameter error.
        Assert.Equal(["1 Passed", "2 Skipped", "3 Passed", "4 OK played", "5 Error Invalid SkipInstruction command parameters"], lines);
    }
}

/// <summary>Builds a script file of instructions, plays it with PlayScript and gives back the printed lines.</summary>
internal static class CommandJobScripts
{
    /// <summary>
    /// TypeAsEnum holds a type name such as String, Int or Bool.
    /// </summary>
    public static JObject Variable(string name, string value, string type = "String", bool isExpression = false) =>
        new() { ["Name"] = name, ["Value"] = value, ["TypeAsEnum"] = type, ["IsExpression"] = isExpression };

    /// <summary>
    /// Variables keeps the given objects in order.
    /// </summary>
    public static JObject Command(string commandType, params JObject[] variables) =>
        new() { ["Kind"] = "Command", ["CommandType"] = commandType, ["Variables"] = new JArray(variables) };

    /// <summary>A command with its variables written "Name=Value", or "Name:Int=Value" / "Name:Bool=Value".</summary>
    public static JObject Command(string commandType, params string[] variables) => new()
    {
        ["Kind"] = "Command", ["CommandType"] = commandType,
        ["Variables"] = new JArray(variables.Select(variable => variable.Split('=', 2)).Select(variable => new JObject
        {
            ["Name"] = variable[0].Split(':')[0], ["Value"] = variable[1], ["TypeAsEnum"] = variable[0].Contains(':') ? variable[0].Split(':')[1] : "String"
        }))
    };

    /// <summary>
    /// Prints an expression's value as an OK line, which is how the tests read back variables a
    /// command set.
    /// </summary>
    public static JObject Evaluate(string expression) => Command("EvaluateCommand", Variable("Expression", expression, "String", true));

    /// <summary>
    /// Plays with Program.Play and no cancellation.
    /// </summary>
    public static Task<string[]> Play(params JObject[] instructions) =>
        Play((script, output) => Program.Play(script, output, CancellationToken.None), instructions);

    /// <summary>Writes the instructions to a script file, plays it with the play given and gives back the printed lines.</summary>
    public static async Task<string[]> Play(Func<string, TextWriter, Task> play, params JObject[] instructions)
    {
        // A fresh temp file for each play keeps runs apart.
        var script = Path.GetTempFileName();
        await File.WriteAllTextAsync(script, new JArray(instructions).ToString());
        var output = new StringWriter();
        await play(script, output);
        File.Delete(script);
        // Empty lines are dropped, so index i holds the line of instruction i + 1 when every
        // instruction prints one line.
        return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }
}
