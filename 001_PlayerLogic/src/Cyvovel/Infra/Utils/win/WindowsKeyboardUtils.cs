using System.Runtime.InteropServices;

namespace Cyvovel.Infra.Utils.win;

/// <summary>
/// Types key shortcuts into a window with SendInput.
/// </summary>
public static class WindowsKeyboardUtils
{
    private const ushort VK_SHIFT = 0x10;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_MENU = 0x12;

    private static readonly Dictionary<string, ushort> NamedKeys = new()
    {
        ["alt"] = VK_MENU,
        ["ctrl"] = VK_CONTROL,
        ["shift"] = VK_SHIFT,
        ["enter"] = 0x0D,
        ["tab"] = 0x09,
        ["esc"] = 0x1B,
        ["escape"] = 0x1B,
        ["backspace"] = 0x08,
        ["delete"] = 0x2E,
        ["insert"] = 0x2D,
        ["home"] = 0x24,
        ["end"] = 0x23,
        ["pgup"] = 0x21,
        ["pageup"] = 0x21,
        ["pgdn"] = 0x22,
        ["pagedown"] = 0x22,
        ["up"] = 0x26,
        ["arrowup"] = 0x26,
        ["down"] = 0x28,
        ["arrowdown"] = 0x28,
        ["left"] = 0x25,
        ["arrowleft"] = 0x25,
        ["right"] = 0x27,
        ["arrowright"] = 0x27,
        ["f1"] = 0x70,
        ["f2"] = 0x71,
        ["f3"] = 0x72,
        ["f4"] = 0x73,
        ["f5"] = 0x74,
        ["f6"] = 0x75,
        ["f7"] = 0x76,
        ["f8"] = 0x77,
        ["f9"] = 0x78,
        ["f10"] = 0x79,
        ["f11"] = 0x7A,
        ["f12"] = 0x7B
    };

    /// <summary>
    /// Presses the keys as one shortcut: every key goes down in the given order and comes up in reverse,
    /// so modifiers hold for the keys after them. A key that is no key name is typed as its characters.
    /// </summary>
    /// <param name="bringWindowToFront">Makes the window the foreground window first; otherwise the keys
    /// go to it only when it is already in the foreground.</param>
    public static async Task<(bool, string)> SendKeyShortcutToWindow(IntPtr windowHandle, string[] keys, CancellationToken token,
        bool bringWindowToFront = true)
    {
        token.ThrowIfCancellationRequested();
        if (bringWindowToFront)
        {
            Win32Api.SetForegroundWindow(windowHandle);
            await System.Threading.Tasks.Task.Delay(100, token);
        }

        if (Win32Api.GetForegroundWindow() != windowHandle)
        {
            return (false, "The window is not in the foreground");
        }

        var virtualKeys = new List<ushort>();
        foreach (var key in keys)
        {
            var rawKey = KeyUtils.GetRawKey(key);
            if (string.IsNullOrEmpty(rawKey))
            {
                continue;
            }

            if (NamedKeys.TryGetValue(rawKey, out var namedKey))
            {
                virtualKeys.Add(namedKey);
                continue;
            }

            foreach (var character in rawKey)
            {
                short scan = Win32Api.VkKeyScan(character);
                if (scan == -1)
                {
                    return (false, $"The key '{key}' cannot be typed");
                }

                // The high byte tells which modifiers the character needs; bit 1 is Shift.
                if ((scan & 0x100) != 0)
                {
                    virtualKeys.Add(VK_SHIFT);
                }

                virtualKeys.Add((ushort)(scan & 0xFF));
            }
        }

        var inputs = virtualKeys.Select(virtualKey => KeyInput(virtualKey, 0))
            .Concat(Enumerable.Reverse(virtualKeys).Select(virtualKey => KeyInput(virtualKey, Win32Api.KEYEVENTF_KEYUP)))
            .ToArray();
        uint sent = Win32Api.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Win32Api.INPUT>());
        return sent == inputs.Length
            ? (true, string.Empty)
            : (false, $"Only {sent} of {inputs.Length} key events were sent");
    }

    private static Win32Api.INPUT KeyInput(ushort virtualKey, uint flags)
    {
        return new Win32Api.INPUT
        {
            type = Win32Api.INPUT_KEYBOARD,
            ki = new Win32Api.KEYBDINPUT { wVk = virtualKey, dwFlags = flags }
        };
    }
}
