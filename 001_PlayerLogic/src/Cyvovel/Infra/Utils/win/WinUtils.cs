namespace Cyvovel.Infra.Utils.win;

using Task = System.Threading.Tasks.Task;

/// <summary>
/// Fills the native Windows file open and save dialogs.
/// </summary>
public static class WinUtils
{
    private const string DialogClassName = "#32770";
    // Control id of the file name combo box of the common file dialogs (cmb13).
    private const int FileNameComboBoxId = 0x47C;
    // Control id of the file name edit of the older file dialogs (edt1).
    private const int FileNameEditId = 0x480;
    private const int DialogCloseTimeoutMs = 5000;
    private const int PollIntervalMs = 100;

    /// <summary>
    /// The open dialog whose title is <paramref name="captureTitle"/>, or <see cref="IntPtr.Zero"/>.
    /// </summary>
    public static IntPtr GetOpenFileWindow(string captureTitle)
    {
        return Win32Api.FindWindow(DialogClassName, captureTitle);
    }

    /// <summary>
    /// The save dialog whose title is <paramref name="captureTitle"/>, or <see cref="IntPtr.Zero"/>.
    /// </summary>
    public static IntPtr GetSaveFileWindow(string captureTitle)
    {
        return Win32Api.FindWindow(DialogClassName, captureTitle);
    }

    public static async Task<(bool, string)> ChooseFileInOpenWindow(IntPtr windowHandle, string path)
    {
        string errorMessage = null;
        if (!CheckForFileErrors(path, true, false, ref errorMessage))
        {
            return (false, errorMessage);
        }

        return await SubmitFileName(windowHandle, path, false);
    }

    public static async Task<(bool, string)> ChooseFileInSaveWindow(IntPtr windowHandle, string path, bool shouldOverwriteFile)
    {
        string errorMessage = null;
        if (!CheckForFileErrors(path, false, shouldOverwriteFile, ref errorMessage))
        {
            return (false, errorMessage);
        }

        return await SubmitFileName(windowHandle, path, File.Exists(path));
    }

    /// <summary>
    /// Checks the path before a dialog gets it: the folder must exist; a file to open must exist; a
    /// file to save must not exist unless it may be overwritten.
    /// </summary>
    /// <returns>False with <paramref name="errorMessage"/> set when the path cannot be used.</returns>
    public static bool CheckForFileErrors(string path, bool isOpenFile, bool shouldOverwriteFile, ref string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            errorMessage = "No file path was given";
            return false;
        }

        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!Directory.Exists(folder))
        {
            errorMessage = $"The folder '{folder}' does not exist";
            return false;
        }

        if (isOpenFile && !File.Exists(path))
        {
            errorMessage = $"The file '{path}' does not exist";
            return false;
        }

        if (!isOpenFile && File.Exists(path) && !shouldOverwriteFile)
        {
            errorMessage = $"The file '{path}' already exists";
            return false;
        }

        return true;
    }

    private static async Task<(bool, string)> SubmitFileName(IntPtr windowHandle, string path, bool confirmOverwrite)
    {
        if (windowHandle == IntPtr.Zero || !Win32Api.IsWindow(windowHandle))
        {
            return (false, "The file dialog was not found");
        }

        var fileNameEdit = FindFileNameEdit(windowHandle);
        if (fileNameEdit == IntPtr.Zero)
        {
            return (false, "The file name box of the dialog was not found");
        }

        Win32Api.SendMessage(fileNameEdit, Win32Api.WM_SETTEXT, IntPtr.Zero, path);
        Win32Api.SendMessage(Win32Api.GetDlgItem(windowHandle, Win32Api.IDOK), Win32Api.BM_CLICK, IntPtr.Zero, IntPtr.Zero);

        // The dialog closes once it takes the file; saving over an existing file first asks for a
        // confirmation, which is answered yes.
        for (int waited = 0; waited < DialogCloseTimeoutMs; waited += PollIntervalMs)
        {
            await Task.Delay(PollIntervalMs);
            if (!Win32Api.IsWindow(windowHandle))
            {
                return (true, null);
            }

            if (confirmOverwrite)
            {
                var confirmation = FindOwnedDialog(windowHandle);
                if (confirmation != IntPtr.Zero)
                {
                    Win32Api.SendMessage(Win32Api.GetDlgItem(confirmation, Win32Api.IDYES), Win32Api.BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        return (false, "The file dialog did not accept the file");
    }

    private static IntPtr FindFileNameEdit(IntPtr dialog)
    {
        var comboBox = Win32Api.GetDlgItem(dialog, FileNameComboBoxId);
        if (comboBox != IntPtr.Zero)
        {
            var innerComboBox = Win32Api.FindWindowEx(comboBox, IntPtr.Zero, "ComboBox", null);
            var edit = Win32Api.FindWindowEx(innerComboBox != IntPtr.Zero ? innerComboBox : comboBox, IntPtr.Zero, "Edit", null);
            if (edit != IntPtr.Zero)
            {
                return edit;
            }
        }

        return Win32Api.GetDlgItem(dialog, FileNameEditId);
    }

    private static IntPtr FindOwnedDialog(IntPtr owner)
    {
        IntPtr found = IntPtr.Zero;
        Win32Api.EnumWindows((hWnd, _) =>
        {
            if (Win32Api.GetWindow(hWnd, Win32Api.GW_OWNER) == owner && Win32Api.GetClassName(hWnd) == DialogClassName)
            {
                found = hWnd;
                return false;
            }

            return true;
        }, IntPtr.Zero);
        return found;
    }
}
