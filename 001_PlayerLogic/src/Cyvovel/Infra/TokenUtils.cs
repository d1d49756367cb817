namespace Cyvovel.Infra;

public static class TokenUtils
{
    public static void ThrowIfCancellationRequested(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
    }
}
