namespace Cyvovel.Infra.Utils.Task;

/// <summary>
/// A cancellation token source that tells whether it was disposed, so a background task can
/// skip cancelling a source its owner already gave up on.
/// </summary>
public class CyvovelCancellationTokenSource : CancellationTokenSource
{
    public bool IsDisposed { get; private set; }

    protected override void Dispose(bool disposing)
    {
        IsDisposed = true;
        base.Dispose(disposing);
    }
}
