namespace PlayerLogic.WebPlayer.Selenium;

/// <summary>
/// Represents the Win32 placement of a window. Every native field is declared, because
/// GetWindowPlacement checks that length equals the size of the whole native structure.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct WINDOWPLACEMENT
{
    public int length;
    public int flags;
    public int showCmd;
    public System.Drawing.Point ptMinPosition;
    public System.Drawing.Point ptMaxPosition;
    public RECT rcNormalPosition;
}
