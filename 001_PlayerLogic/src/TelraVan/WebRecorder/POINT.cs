using System.Runtime.InteropServices;

namespace TelraVan.WebRecorder;

/// <summary>
/// The Win32 POINT structure.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int x;
    public int y;
}
