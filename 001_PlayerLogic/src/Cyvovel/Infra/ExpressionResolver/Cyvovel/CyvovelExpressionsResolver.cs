using System.Text;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using NLog;

namespace Cyvovel.Infra.ExpressionResolver.Cyvovel;

/// <summary>
/// Evaluates expressions as C# (System, System.Linq and System.Globalization imported), e.g.
/// "6 * 7", "42 == 42", "DateTime.Today.AddDays(1)" or "Total.Length". Each script variable whose
/// name is a C# identifier is a string variable of that name. The options and the formats of the
/// settings leave the evaluation as it is: the caller writes the value in those formats.
/// </summary>
public class CyvovelExpressionsResolver : ICyvovelExpressionsResolver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly ScriptOptions ScriptOptions = ScriptOptions.Default
        .AddReferences(typeof(Enumerable).Assembly)
        .AddImports("System", "System.Linq", "System.Globalization");

    public object Resolve(string expression, string options, ISystemSettings settings, IDictionary<string, string> cyvovelVariables,
        bool? usingSensitiveData)
    {
        Logger.Debug(LogCyvovelContext.RunCycle, "Evaluating the expression " + (usingSensitiveData == true ? Constants.SensitiveString : expression));
        var code = new StringBuilder();
        foreach (var variable in cyvovelVariables ?? new Dictionary<string, string>())
        {
            if (SyntaxFacts.IsValidIdentifier(variable.Key))
            {
                code.Append($"string @{variable.Key} = {SymbolDisplay.FormatLiteral(variable.Value, true)};\n");
            }
        }

        code.Append(expression);
        try
        {
            return CSharpScript.EvaluateAsync<object>(code.ToString(), ScriptOptions).GetAwaiter().GetResult();
        }
        catch (CompilationErrorException exception)
        {
            throw new ArgumentException(string.Join("; ", exception.Diagnostics.Select(diagnostic => diagnostic.GetMessage())), exception);
        }
    }
}
