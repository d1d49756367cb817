using System.Runtime.InteropServices;
using Cyvovel.Infra.Utils.win;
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

    /// <summary>
    /// The virtual-key code of the key that types the character on the current keyboard layout;
    /// the shift state in the high byte is dropped.
    /// </summary>
    public static uint ConvertCharToVirtualKey(char character)
    {
        return (uint)(Win32Api.VkKeyScan(character) & 0xFF);
    }
}
