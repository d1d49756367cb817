namespace PlayerLogic.WebPlayer.Selenium;

/// <summary>
/// Represents a Win32 rectangle.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct RECT
{
    /// <summary>
    /// Field order must stay Left, Top, Right, Bottom; sequential layout maps them one to one onto
    /// the native structure.
    /// </summary>
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
