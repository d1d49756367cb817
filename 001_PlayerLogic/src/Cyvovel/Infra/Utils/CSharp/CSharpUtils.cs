using System.Reflection;
using Cyvovel.Infra.Interfaces;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Cyvovel.Infra.Utils.CSharp;

public class CSharpUtils : ICSharpUtils
{
    public async Task<(bool isSucceed, object localsDictionary, string stateToString)> ExecuteCodeAsync(
        string code,
        object globals,
        IEnumerable<Assembly> references,
        IEnumerable<string> imports,
        CancellationToken token)
    {
        // The globals' own assembly and the dynamic binder are referenced too, so the code can use the
        // globals' members, including dynamic ones.
        var options = ScriptOptions.Default
            .AddReferences(references)
            .AddReferences(globals.GetType().Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly)
            .AddImports(imports);

        var state = await CSharpScript.Create(code, options, globals.GetType()).RunAsync(globals, exception => true, token);

        var locals = new Dictionary<string, object>();
        foreach (var variable in state.Variables)
        {
            locals[variable.Name] = variable.Value;
        }

        return state.Exception == null
            ? (true, locals, state.ReturnValue?.ToString())
            : (false, locals, state.Exception.Message);
    }
}
