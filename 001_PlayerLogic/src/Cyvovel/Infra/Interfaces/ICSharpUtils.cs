using System.Reflection;

namespace Cyvovel.Infra.Interfaces;

public interface ICSharpUtils
{
    /// <summary>
    /// Compiles and runs C# script code whose globals are the public members of <paramref name="globals"/>.
    /// Compilation errors are thrown as a CompilationErrorException. A failure while the code runs is
    /// returned: not succeeded, the script variables so far and the exception message.
    /// </summary>
    /// <returns>Whether the code ran through, the script's variables by name, and the returned value as text
    /// (the error message when it failed).</returns>
    Task<(bool isSucceed, object localsDictionary, string stateToString)> ExecuteCodeAsync(
        string code,
        object globals,
        IEnumerable<Assembly> references,
        IEnumerable<string> imports,
        CancellationToken token);
}
