namespace Cyvovel.Infra.Utils.win;

/// <summary>
/// A window or control found by <see cref="WindowsUiAutomationUtils"/>.
/// </summary>
public sealed class WindowsUiAutomationElement
{
    public WindowsUiAutomationElement(IntPtr handle, WindowsUiAutomationElementType? elementType)
    {
        Handle = handle;
        ElementType = elementType;
    }

    public IntPtr Handle { get; }

    /// <summary>
    /// The kind of control, or null for a top-level window.
    /// </summary>
    public WindowsUiAutomationElementType? ElementType { get; }
}
