using System.Runtime.InteropServices;
using TelraVan.WebRecorder;

namespace WebRecorderUtils;

/// <summary>
/// Windows user32 calls used to simulate recorder events; they need Windows.
/// </summary>
public static class ExternalImports
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ClientToScreen(nint hWnd, ref POINT lpPoint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern short VkKeyScan(char ch);

    /// <summary>
    /// The virtual-key code of the key that types the character on the current keyboard layout;
    /// the shift state in the high byte is dropped.
    /// </summary>
    public static uint ConvertCharToVirtualKey(char character)
    {
        return (uint)(VkKeyScan(character) & 0xFF);
    }
}
