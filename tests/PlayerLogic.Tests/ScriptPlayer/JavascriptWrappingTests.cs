/*
 * Tests the wrapper that turns a user script into one the page can run. Each variable is declared
 * as a local parsed from a literal, and references to the variables object become those locals.
 * Indexed access goes through one-based helper functions, and the locals are returned with their
 * JavaScript types. The page's result dictionary is then read to tell success, pick out the error
 * and write returned values back into the string variables by type.
 */
using PlayerLogic.Utils;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class JavascriptWrappingTests
{
    private readonly CyvovelJavascriptHelper helper = new();

    [Theory]
    [InlineData("42", "42")]
    [InlineData("2.5", "2.5")]
    [InlineData("True", "true")]
    [InlineData("abc", "'abc'")]
    [InlineData("\"abc\"", "\"abc\"")]
    [InlineData("[1,2]", "[1,2]")]
    [InlineData("", "''")]
    [InlineData(null, "null")]
    [InlineData("a\nb", "'a\\\nb'")]
    public void VariablesAreDeclaredAsLiteralsAndReturned(string value, string expectedLiteral)
    {
        var script = helper.CreateCyvovelScript("cyvovelVars.v = 1;", new Dictionary<string, string> { ["v"] = value });

        // Numbers, array text and already quoted strings pass through, True becomes true and other
        // text is single-quoted. Null becomes null, and a newline is escaped with a backslash so
        // the literal continues on the next line.
        Assert.Contains("\tvar cyvovelVars_v = parseCyvovelValue(" + expectedLiteral + ");", script);
        Assert.Contains("\tcyvovelVars_v = 1;", script);
        Assert.Contains("return { v: { \"val\": cyvovelVars_v, \"type\": typeof cyvovelVars_v }  };", script);
    }

    [Theory]
    [InlineData("x = cyvovelVars.m[2, 3];", "x = matrixGet(cyvovelVars_m,2,3);")]
    [InlineData("cyvovelVars.m[1,2] = 7;", "matrixSet(cyvovelVars_m,1,2,7);")]
    [InlineData("y = cyvovelVars.a[i];", "y = arrayGet(cyvovelVars_a,i);")]
    [InlineData("cyvovelVars.a[2] = 'z';", "arraySet(cyvovelVars_a,2,'z');")]
    [InlineData("other[1] = list[2];", "other[1] = list[2];")]
    public void IndexedAccessToVariablesBecomesOneBased(string userScript, string expected)
    {
        // Two indexes map to matrixGet or matrixSet and one index to arrayGet or arraySet; an
        // assignment target becomes a setter call that takes the value last. Indexing on any other
        // name is left as written.
        Assert.Contains("\t" + expected + Environment.NewLine, helper.CreateCyvovelScript(userScript));
    }

    [Theory]
    [InlineData("success", null, true, null)]
    [InlineData("Error", "javascript error: x is not defined\nat line 3", false, "x is not defined")]
    [InlineData("error", "boom", false, "boom")]
    [InlineData("done", "boom", false, null)]
    public void ExecutionResultTellsSuccessAndFirstErrorLine(string status, string error, bool expectedSuccess, string expectedError)
    {
        var result = new Dictionary<string, object> { ["status"] = status, ["result"] = new Dictionary<string, object> { ["error"] = error } };

        Assert.Equal(expectedSuccess, helper.IsScriptExecutedSuccessfully(result));
        // Status is compared ignoring case. For an error, only the text after the 'javascript
        // error:' prefix and before the first newline is kept, and a status that is neither
        // success nor error gives no error text.
        Assert.Equal(expectedError, helper.GetScriptExecutionError(result));
    }

    [Theory]
    [InlineData("number", 2.50, "2.5")]
    [InlineData("number", "7", "7")]
    [InlineData("boolean", "True", "true")]
    [InlineData("string", "abc", "'abc'")]
    [InlineData("string", "'q'", "'q'")]
    [InlineData("object", new object[] { 1, "a", true }, "[\"1\",\"'a'\",\"true\"]")]
    [InlineData("undefined", "x", null)]
    public void ReturnedVariablesAreWrittenBackByType(string type, object value, string expected)
    {
        var variables = new Dictionary<string, string> { ["v"] = "old" };
        var returned = new Dictionary<string, object> { ["v"] = new Dictionary<string, object> { ["type"] = type, ["val"] = value } };

        helper.SetCyvovelVariables(new Dictionary<string, object> { ["status"] = "success", ["result"] = returned }, variables);

        // Numbers lose trailing zeros (2.50 gives 2.5), booleans are lower-case and strings are
        // single-quoted unless already quoted. Arrays become a JSON list of each element's own
        // literal, and an undefined value sets the variable to null.
        Assert.Equal(expected, variables["v"]);
    }
}
