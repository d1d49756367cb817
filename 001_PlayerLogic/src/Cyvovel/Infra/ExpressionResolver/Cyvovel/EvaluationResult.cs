namespace Cyvovel.Infra.ExpressionResolver.Cyvovel;

/// <summary>
/// Outcome of evaluating an expression: its status and the value as text, or the error message.
/// </summary>
public class EvaluationResult
{
    public EvaluationResult(ExpressionResultStatus status, string result = null)
    {
        Status = status;
        Result = result;
    }

    public ExpressionResultStatus Status { get; }

    public string Result { get; }
}
