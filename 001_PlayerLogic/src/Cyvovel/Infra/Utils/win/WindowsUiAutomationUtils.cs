using System.Runtime.InteropServices;

namespace Cyvovel.Infra.Utils.win;

using Task = System.Threading.Tasks.Task;

/// <summary>
/// Finds and drives windows and their controls of Windows applications through user32.
/// Windows are matched by a part of their title and controls by their text, ignoring case.
/// </summary>
public static class WindowsUiAutomationUtils
{
    private const int PollIntervalMs = 200;

    public static async Task<(WindowsUiAutomationElement, string)> WaitForWindowByName(string windowTitle, int timeoutMs, CancellationToken token)
    {
        var window = await PollUntilFound(() => FindTopLevelWindow(windowTitle), timeoutMs, token);
        return window != IntPtr.Zero
            ? (new WindowsUiAutomationElement(window, null), null)
            : (null, $"Window '{windowTitle}' was not found within {timeoutMs} ms");
    }

    /// <summary>
    /// Waits until the focused window has the title and holds a control of the type named
    /// <paramref name="elementName"/>. A label with that name stands for the control that follows it.
    /// </summary>
    public static async Task<(WindowsUiAutomationElement, string)> WaitForElementInFocusedWindow(string windowTitle, string elementName,
        WindowsUiAutomationElementType elementType, int timeoutMs, CancellationToken token)
    {
        var control = await PollUntilFound(() =>
        {
            var window = Win32Api.GetForegroundWindow();
            return window != IntPtr.Zero && TitleMatches(window, windowTitle) ? FindControl(window, elementName, elementType) : IntPtr.Zero;
        }, timeoutMs, token);
        return control != IntPtr.Zero
            ? (new WindowsUiAutomationElement(control, elementType), null)
            : (null, $"{elementType} '{elementName}' was not found in the focused window '{windowTitle}' within {timeoutMs} ms");
    }

    /// <summary>
    /// Asks every 200 ms until a handle is found or the time is up; IntPtr.Zero when it is up.
    /// </summary>
    private static async Task<IntPtr> PollUntilFound(Func<IntPtr> find, int timeoutMs, CancellationToken token)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var found = find();
            if (found != IntPtr.Zero || DateTime.UtcNow >= deadline)
            {
                return found;
            }

            await Task.Delay(PollIntervalMs, token);
        }
    }

    public static Task<(bool, string)> ClickElement(WindowsUiAutomationElement element)
    {
        if (!Win32Api.IsWindow(element.Handle))
        {
            return Task.FromResult<(bool, string)>((false, "The element no longer exists"));
        }

        // A combo box opens its list; buttons and check boxes are clicked.
        if (element.ElementType == WindowsUiAutomationElementType.Combobox)
        {
            Win32Api.SendMessage(element.Handle, Win32Api.CB_SHOWDROPDOWN, (IntPtr)1, IntPtr.Zero);
        }
        else
        {
            Win32Api.SendMessage(element.Handle, Win32Api.BM_CLICK, IntPtr.Zero, IntPtr.Zero);
        }

        return Task.FromResult<(bool, string)>((true, null));
    }

    /// <summary>
    /// Clicks the check box when its state differs, so the application is told of the change.
    /// </summary>
    public static (bool, string) SetCheckboxValue(WindowsUiAutomationElement element, bool isChecked)
    {
        if (IsChecked(element.Handle) != isChecked)
        {
            Win32Api.SendMessage(element.Handle, Win32Api.BM_CLICK, IntPtr.Zero, IntPtr.Zero);
        }

        return IsChecked(element.Handle) == isChecked
            ? (true, null)
            : (false, $"The check box could not be set to {(isChecked ? "checked" : "unchecked")}");
    }

    /// <summary>
    /// Selects the item whose text is <paramref name="value"/> and tells the owner window of the new selection.
    /// </summary>
    public static (bool, string) SetComboboxValue(WindowsUiAutomationElement element, string value)
    {
        int index = (int)Win32Api.SendMessage(element.Handle, Win32Api.CB_FINDSTRINGEXACT, (IntPtr)(-1), value);
        if (index == Win32Api.CB_ERR)
        {
            return (false, $"The value '{value}' is not in the list");
        }

        Win32Api.SendMessage(element.Handle, Win32Api.CB_SETCURSEL, (IntPtr)index, IntPtr.Zero);
        int controlId = Win32Api.GetDlgCtrlID(element.Handle);
        var parent = Win32Api.GetParent(element.Handle);
        Win32Api.SendMessage(parent, Win32Api.WM_COMMAND, (IntPtr)((Win32Api.CBN_SELCHANGE << 16) | (controlId & 0xFFFF)), element.Handle);
        return (true, null);
    }

    /// <summary>
    /// Writes the text into the control that has the keyboard focus in the window, after its text or instead of it.
    /// </summary>
    public static Task<(bool, string)> SendTextToFocusedControlInWindow(WindowsUiAutomationElement window, string text, bool appendText)
    {
        var threadId = Win32Api.GetWindowThreadProcessId(window.Handle, out _);
        var threadInfo = new Win32Api.GUITHREADINFO { cbSize = Marshal.SizeOf<Win32Api.GUITHREADINFO>() };
        if (!Win32Api.GetGUIThreadInfo(threadId, ref threadInfo) || threadInfo.hwndFocus == IntPtr.Zero)
        {
            return Task.FromResult<(bool, string)>((false, "No control has the focus in the window"));
        }

        if (appendText)
        {
            int length = Win32Api.GetControlText(threadInfo.hwndFocus).Length;
            Win32Api.SendMessage(threadInfo.hwndFocus, Win32Api.EM_SETSEL, (IntPtr)length, (IntPtr)length);
            Win32Api.SendMessage(threadInfo.hwndFocus, Win32Api.EM_REPLACESEL, (IntPtr)1, text);
        }
        else
        {
            Win32Api.SendMessage(threadInfo.hwndFocus, Win32Api.WM_SETTEXT, IntPtr.Zero, text);
        }

        return Task.FromResult<(bool, string)>((true, null));
    }

    public static IntPtr GetWindowHandle(WindowsUiAutomationElement element)
    {
        return element.Handle;
    }

    private static IntPtr FindTopLevelWindow(string windowTitle)
    {
        IntPtr found = IntPtr.Zero;
        Win32Api.EnumWindows((hWnd, _) =>
        {
            if (Win32Api.IsWindowVisible(hWnd) && TitleMatches(hWnd, windowTitle))
            {
                found = hWnd;
                return false;
            }

            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static bool TitleMatches(IntPtr window, string windowTitle)
    {
        return Win32Api.GetWindowText(window).Contains(windowTitle ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private static IntPtr FindControl(IntPtr window, string elementName, WindowsUiAutomationElementType elementType)
    {
        var controlClass = elementType == WindowsUiAutomationElementType.Combobox ? "ComboBox" : "Button";
        var children = new List<IntPtr>();
        Win32Api.EnumChildWindows(window, (hWnd, _) =>
        {
            children.Add(hWnd);
            return true;
        }, IntPtr.Zero);

        for (int index = 0; index < children.Count; index++)
        {
            if (!NameMatches(Win32Api.GetControlText(children[index]), elementName))
            {
                continue;
            }

            var className = Win32Api.GetClassName(children[index]);
            if (className.Equals(controlClass, StringComparison.OrdinalIgnoreCase))
            {
                return children[index];
            }

            if (className.Equals("Static", StringComparison.OrdinalIgnoreCase))
            {
                var labelled = children.Skip(index + 1)
                    .FirstOrDefault(child => Win32Api.GetClassName(child).Equals(controlClass, StringComparison.OrdinalIgnoreCase));
                if (labelled != IntPtr.Zero)
                {
                    return labelled;
                }
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Compares control texts without their '&amp;' access key markers.
    /// </summary>
    private static bool NameMatches(string text, string elementName)
    {
        return string.Equals(text.Replace("&", string.Empty).Trim(), (elementName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsChecked(IntPtr checkBox)
    {
        return (int)Win32Api.SendMessage(checkBox, Win32Api.BM_GETCHECK, IntPtr.Zero, IntPtr.Zero) == Win32Api.BST_CHECKED;
    }
}
