using Cyvovel.Infra.Interfaces;

namespace Cyvovel.Infra.ExpressionResolver.Cyvovel;

public interface ICyvovelExpressionsResolver
{
    /// <summary>
    /// Evaluates an expression of a script variable whose parameters are already replaced.
    /// </summary>
    /// <param name="expression">The expression text.</param>
    /// <param name="options">The variable's options.</param>
    /// <param name="settings">The formats of the instruction.</param>
    /// <param name="cyvovelVariables">The script variables the expression may read, by name.</param>
    /// <param name="usingSensitiveData">True when values must not be written to the log.</param>
    /// <returns>The value: a number, text, bool, <see cref="DateTime"/> or <see cref="TimeOnly"/>.</returns>
    /// <exception cref="ArgumentException">The expression is not valid; the message says why.</exception>
    object Resolve(string expression, string options, ISystemSettings settings, IDictionary<string, string> cyvovelVariables,
        bool? usingSensitiveData);
}
