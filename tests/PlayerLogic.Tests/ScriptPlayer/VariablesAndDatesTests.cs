/*
 * Covers how instruction variables get their final values and how those values are formatted.
 * VariablesResolver first substitutes play parameters into each variable, then sends expression
 * variables to the expression resolver. It writes the formatted results back, sets the
 * instruction's actual value and stops at the first failing expression. VariablesStringFormatter
 * puts final values in place of names in braces. PlayerDateFormatter picks date formats from
 * system settings, the parameter's own format or the current user's formats.
 */
using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.PlayerData;
using TelraVan;
using TelraVan.Player.PlayableScript;
using TelraVan.Player.PlayParameter;
using Xunit;

namespace PlayerLogic.Tests.ScriptPlayer;

public class VariablesAndDatesTests
{
    private readonly FakePlayParameters parameters = new();
    /// <summary>
    /// Fake expression resolver that records each expression it receives and returns whatever
    /// Evaluate gives.
    /// </summary>
    private readonly Expressions expressions = new();

    [Fact]
    public void ResolvingReplacesParametersBeforeEvaluatingExpressions()
    {
        parameters.AddParameter("Qty", "5", null);
        // Returns 10 only for '5 * 2', so the result proves {Qty} was replaced before evaluation.
        expressions.Evaluate = expression => expression == "5 * 2" ? 10 : null;
        var plain = new PlayableScriptVariable { Name = "count", Value = "{Qty}" };
        var expression = new PlayableScriptVariable { Name = "total", Value = "{Qty} * 2", IsExpression = true };
        var instruction = new PlayableScriptWebInstruction { Variables = new() { plain, expression } };

        var result = new VariablesResolver(parameters, expressions).Resolve(instruction);

        Assert.Equal(ExpressionResultStatus.Passed, result.Status);
        // The plain variable is marked calculated as well, and ActualValue ends as the
        // expression's result.
        Assert.Equal(("5", true, "10", true, "10"),
            (plain.FinalValue, plain.IsVariableCalculated, expression.FinalValue, expression.IsVariableCalculated, instruction.ActualValue));
    }

    [Theory]
    [InlineData(true, "bad expression")]
    [InlineData(false, null)]
    public void ResolvingStopsAtAFailedExpression(bool argumentError, string expectedMessage)
    {
        // An ArgumentException's message is reported as the result; any other exception leaves the
        // result null.
        expressions.Evaluate = _ => throw (argumentError ? new ArgumentException("bad expression") : new InvalidOperationException("hidden"));
        var failing = new PlayableScriptVariable { Name = "a", Value = "1 +", IsExpression = true };
        var later = new PlayableScriptVariable { Name = "b", Value = "2", IsExpression = true };
        var instruction = new PlayableScriptWebInstruction { Variables = new() { failing, later } };

        var result = new VariablesResolver(parameters, expressions).Resolve(instruction);

        Assert.Equal((ExpressionResultStatus.Failed, expectedMessage), (result.Status, result.Result));
        Assert.Equal(new[] { "1 +" }, expressions.Seen);
        // Only the first expression reached the resolver, so the later one was never evaluated,
        // and the failing variable keeps no calculated value.
        Assert.Equal((false, null), (failing.IsVariableCalculated, failing.CalculatedValue));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void HiddenInstructionsAndCalculatedVariablesAreNotEvaluated(bool hidden, bool calculated)
    {
        var variable = new PlayableScriptVariable { Name = "a", Value = "1 + 1", IsExpression = true, IsVariableCalculated = calculated, CalculatedValue = calculated ? "2" : null };
        var instruction = new PlayableScriptWebInstruction { IsHidden = hidden, Variables = new() { variable } };

        var result = new VariablesResolver(parameters, expressions).Resolve(instruction);

        Assert.Equal(ExpressionResultStatus.Passed, result.Status);
        // A hidden instruction skips evaluation, and an already calculated variable is not
        // evaluated again; both cases still pass.
        Assert.Empty(expressions.Seen);
    }

    [Theory]
    [InlineData("date", "31/12/2024")]
    [InlineData("time", "14:05")]
    [InlineData("number", "1e+20")]
    public void ExpressionResultsAreWrittenInTheInstructionFormats(string kind, string expected)
    {
        // The resolver returns a DateTime, a TimeOnly or a double, and each result must be
        // formatted by its type.
        expressions.Evaluate = _ => kind switch
        {
            "date" => new DateTime(2024, 12, 31),
            "time" => new TimeOnly(14, 5),
            _ => 1e20
        };
        var variable = new PlayableScriptVariable { Name = "v", Value = "x", IsExpression = true };
        var instruction = new PlayableScriptWebInstruction { Variables = new() { variable }, Settings = new FakeSystemSettings("DD/MM/YYYY", "HH:mm") };

        ScriptPlayerTestData.InDayFirstCulture(() => new VariablesResolver(parameters, expressions).Resolve(instruction));

        // Date and time follow the formats in the instruction's settings, while the large double
        // keeps its exponent form, 1e+20.
        Assert.Equal(expected, variable.FinalValue);
    }

    [Fact]
    public void CommandArraySlotsAreResolvedFromTheirTemplatesOnEveryRun()
    {
        // The null entry stays null, and the fixed entry is kept as written.
        var instruction = new PlayableScriptWebInstruction { SapGuiCommandValue = new() { "{Mat}", "fixed", null } };
        var resolver = new VariablesResolver(parameters, expressions);

        parameters.AddParameter("Mat", "M-01", null);
        resolver.Resolve(instruction);
        Assert.Equal(new[] { "M-01", "fixed", null }, instruction.SapGuiCommandValue);

        parameters.AddParameter("Mat", "M-02", null);
        resolver.Resolve(instruction);
        // The second run gives M-02, so each run resolves from the original templates rather than
        // from the values written back by the first run.
        Assert.Equal(new[] { "M-02", "fixed", null }, instruction.SapGuiCommandValue);
    }

    [Theory]
    [InlineData("Hi {Name}!", "Name=Ann", null, "Hi Ann!")]
    [InlineData("Hi {Name}!", "Name=~", null, "Hi !")]
    [InlineData("{Empty}", "Empty=[blank]", null, "")]
    [InlineData("[Blank]", "", null, "[Blank]")]
    [InlineData("Due {D}", "D=2024-12-31", "yyyy-MM-dd", "Due 31/12/2024")]
    [InlineData("Due {D}", "D=31.12.2024", "yyyy-MM-dd", "Due 31.12.2024")]
    [InlineData(null, "Name=Ann", null, null)]
    public void FormatterPutsFinalValuesInPlaceOfNames(string text, string variables, string dateFormat, string expected)
    {
        var formatted = ScriptPlayerTestData.InDayFirstCulture(() =>
            new VariablesStringFormatter().FormatWithFinalValue(text, ScriptPlayerTestData.Variables(variables), dateFormat));

        // '~' and '[blank]' as values give empty text, but '[Blank]' written in the text itself is
        // left alone. A value matching the given format is rewritten in the culture's day-first
        // order, a value that doesn't match is left as is, and null text stays null.
        Assert.Equal(expected, formatted);
    }

    [Theory]
    [InlineData("31.12.2024", "DD.MM.YYYY", "2024-12-31")]
    [InlineData("31/12/2024", "custom", "2024-12-31")]
    [InlineData("soon", null, "soon")]
    public void DateParametersAreWrittenInTheSystemFormat(string value, string format, string expected)
    {
        var formatter = new PlayerDateFormatter { Instruction = new PlayableScriptWebInstruction { Settings = new FakeSystemSettings("YYYY-MM-DD") } };

        var formatted = ScriptPlayerTestData.InDayFirstCulture(() =>
            formatter.GetPlayParameterFormattedDate(new PlayParameterValue { Value = value, Format = format }));

        // A value in its own named format, or a custom one the day-first culture can read, is
        // rewritten in the system format; a value that isn't a date is returned unchanged.
        Assert.Equal(expected, formatted);
    }

    [Theory]
    [InlineData(false, false, "DD.MM.YYYY", "2024-12-31", null)]
    [InlineData(false, true, null, "2024-12-31", "dd/MM/yyyy")]
    [InlineData(true, true, "DD.MM.YYYY", "31.12.2024", "DD.MM.YYYY")]
    [InlineData(true, true, null, "", "dd/MM/yyyy")]
    public void SapInstructionsUseTheUserDateFormat(bool sap, bool extendedCheck, string userFormat, string expectedDate, string expectedFormat)
    {
        var instruction = new PlayableScriptWebInstruction
        {
            ToolType = sap ? ToolType.Win32 : null,
            IsDateExtendedCheck = extendedCheck,
            Settings = new FakeSystemSettings("YYYY-MM-DD")
        };
        var formatter = new PlayerDateFormatter { Date = new DateTime(2024, 12, 31), Instruction = instruction };
        PlayerAppContext.GetInstance().CurrentUserFormats = new UserFormatsData { DateFormat = SapDateFormatUtils.GetFormatByName(userFormat) };
        try
        {
            // Without the Win32 tool type, the date uses the system format, and an instruction
            // format is returned only with the extended check, taken from the culture. With the
            // Win32 type, the user's format is used; with no user format the date is empty and the
            // culture format is returned.
            Assert.Equal(expectedDate, formatter.GetVariableFormattedDate());
            Assert.Equal(expectedFormat, ScriptPlayerTestData.InDayFirstCulture(formatter.GetDateFormatForInstruction));
        }
        finally
        {
            // CurrentUserFormats lives on a shared instance, so it is cleared even when an
            // assertion fails and can't reach other tests.
            PlayerAppContext.GetInstance().CurrentUserFormats = null;
        }
    }

    private sealed class Expressions : ICyvovelExpressionsResolver
    {
        public Func<string, object> Evaluate { get; set; }
        public List<string> Seen { get; } = new();

        /// <summary>
        /// The other arguments are ignored; Evaluate must be set before a test reaches an
        /// expression, or the call fails.
        /// </summary>
        public object Resolve(string expression, string options, ISystemSettings settings, IDictionary<string, string> cyvovelVariables, bool? usingSensitiveData)
        {
            Seen.Add(expression);
            return Evaluate(expression);
        }
    }
}
