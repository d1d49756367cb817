namespace Cyvovel.Infra.ExpressionResolver.Cyvovel;

public enum ExpressionResultStatus
{
    Passed,
    Failed
}
