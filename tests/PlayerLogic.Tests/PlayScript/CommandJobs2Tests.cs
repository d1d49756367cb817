/*
 * Plays single commands through PlayScript's Program.Play using CommandJobScripts and compares the
 * printed result lines, for the Excel, opener, SAP, file dialog and Windows application commands.
 * Each line holds the instruction number, an outcome word such as Passed, OK, Success or Error,
 * and a message. The tests build real inputs: a ClosedXML workbook, a temp folder with files of
 * different ages, a shell script set as BROWSER, and a local HTTP server from LocalHttp. Many
 * cases pair a working call with a badly typed variable, which must give a parameter error
 * instead.
 */
using System.Net;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;
using static PlayerLogic.Tests.PlayScript.CommandJobScripts;

namespace PlayerLogic.Tests.PlayScript;

/// <summary>Excel, opener, SAP, file dialog and Windows command jobs played from a script file through PlayScript.</summary>
public class CommandJobs2Tests
{
    [Theory]
    [InlineData("C3", "1 Passed", "Written")]
    [InlineData("C", "1 Error 'C' is not a cell address", "")]
    public async Task WriteExcelCellWritesIntoTheWorkbook(string cell, string printed, string written)
    {
        var book = Workbook();
        // A cell given only as a column letter is rejected, and C3 then stays empty.
        Assert.Equal([printed], await Play(Command("WriteExcelCellCommand", $"Path={book}", "SheetName=Data", $"Cell={cell}", "Value=Written")));
        using var workbook = new XLWorkbook(book);
        // The workbook is reopened from disk, so the written value must have been saved.
        Assert.Equal(written, workbook.Worksheet("Data").Cell("C3").GetString());
    }

    [Theory]
    [InlineData("Data", "1 Passed|2 OK Hello")]
    [InlineData("Other", "1 Error The sheet 'Other' does not exist in '{0}'|2 Error Failed to resolve expression: The name 'Greeting' does not exist in the current context")]
    public async Task ReadExcelCellPutsTheCellIntoItsVariable(string sheet, string printed)
    {
        var book = Workbook();
        // Evaluate reads Greeting back as instruction 2; a bad sheet name leaves it undefined, so
        // instruction 2 errors as well.
        var lines = await Play(Command("ReadExcelCellCommand", $"Path={book}", $"SheetName={sheet}", "Cell=B2", "ParamName=Greeting"), Evaluate("Greeting"));
        // {0} in the expected text is filled with the workbook path.
        Assert.Equal(string.Format(printed, book), string.Join("|", lines));
    }

    [Theory]
    [InlineData("book", "IgnoreCase:Bool=true", "1 Passed")]
    [InlineData("book", "IgnoreCase:Bool=false", "1 Failed The expression was evaluated as false.")]
    [InlineData("none", "IgnoreCase:Bool=true", "1 Error The Excel file '{0}' does not exist")]
    public async Task ValidateExcelCellComparesTheCell(string file, string ignoreCase, string printed)
    {
        var book = file == "book" ? Workbook() : Path.Combine(Path.GetTempPath(), "none.xlsx");
        // "hello" matches the stored "Hello" only when IgnoreCase is true, and a path with no file
        // behind it gives the file error.
        Assert.Equal([string.Format(printed, book)], await Play(Command("ValidateExcelCellCommand", $"Path={book}", "SheetName=Data", "Cell=B2", "Value=hello", ignoreCase)));
    }

    /// <summary>A workbook with the sheet Data whose cell B2 holds Hello.</summary>
    private static string Workbook()
    {
        // Each workbook lives in its own temp folder, so no two tests share a file.
        var book = Path.Combine(Directory.CreateTempSubdirectory().FullName, "book.xlsx");
        using var workbook = new XLWorkbook();
        workbook.AddWorksheet("Data").Cell("B2").SetValue("Hello");
        workbook.SaveAs(book);
        return book;
    }

    /// <summary>
    /// URLs, mails and files go to the OS's opener (xdg-open here), which hands them to the user's browser;
    /// here that browser is a script that writes down what it was given.
    /// </summary>
    [Theory]
    [InlineData("OpenUrlCommand", "Url=http://127.0.0.1:9/orders?id=7", "1 Passed", "http://127.0.0.1:9/orders?id=7")]
    [InlineData("OpenUrlCommand", "Url=not a url", "1 Error 'not a url' is not a valid URL", null)]
    [InlineData("OpenEmailCommand", "To=ada@example.com|Subject=Hi there|Body=Two lines", "1 Passed", "mailto:ada%40example.com?subject=Hi%20there&body=Two%20lines")]
    [InlineData("OpenEmailCommand", "To:Int=ada", "1 Error Invalid OpenEmail command parameters", null)]
    [InlineData("OpenDownloadedFileCommand", "Folder={0}|ParamName=Opened", "1 Passed|2 OK {0}/new.txt", "{0}/new.txt")]
    [InlineData("OpenDownloadedFileCommand", "Folder={0}/none", "1 Error No downloaded file found in '{0}/none'", null)]
    public async Task OpenersHandTheirTargetToTheSystemOpener(string commandType, string variables, string printed, string opened)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
        // old.txt is backdated by an hour so that new.txt is the most recent file, which
        // OpenDownloadedFileCommand must pick.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "old.txt"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(folder, "new.txt"), "new");
        var openedFile = Path.Combine(folder, "opened");
        var browser = Path.Combine(Directory.CreateTempSubdirectory().FullName, "browser.sh");
        // The script writes its first argument to a .part file and then renames it, so the polled
        // file appears complete and is never read half-written.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > {openedFile}.part && mv {openedFile}.part {openedFile}\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // BROWSER is set for the whole test process, so the opener hands every target to this
        // script.
        Environment.SetEnvironmentVariable("BROWSER", browser);

        // Variables are split on "|" after {0} is replaced by the temp folder.
        var command = Command(commandType, string.Format(variables, folder).Split('|'));
        var lines = await (variables.Contains("ParamName") ? Play(command, Evaluate("Opened")) : Play(command));
        // The opener runs apart from the command, so the test polls up to 100 times at 100 ms
        // each, ten seconds in all; cases expecting nothing skip the wait.
        for (var wait = 0; opened != null && !File.Exists(openedFile) && wait < 100; wait++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(string.Format(printed, folder), string.Join("|", lines));
        // When an error is expected, no file may appear at all.
        Assert.Equal(opened == null ? null : string.Format(opened, folder), File.Exists(openedFile) ? File.ReadAllText(openedFile).Trim() : null);
    }

    [Fact]
    public async Task SapSessionClosesAndTheScriptBlockRunsOnlyWhileConnected()
    {
        // Instructions 1 and 2 carry badly typed variables. Instruction 3 runs while connected,
        // instruction 4 closes the session, and instruction 5 then finds no connection.
        var lines = await Play(
            Command("SapScriptBlockCommand", "Script:Int=session"),
            Command("CloseSapSessionCommand", "CloseSapLogon:Bool=maybe"),
            Command("SapScriptBlockCommand", "Script=session.findById(\"wnd[0]\").maximize"),
            Command("CloseSapSessionCommand", "CloseSapLogon:Bool=false"),
            Command("SapScriptBlockCommand", "Script=session.findById(\"wnd[0]\").maximize"));

        // A connected block is run by cscript, which needs Windows.
        Assert.Equal(["1 Error Invalid SapScriptBlock command parameters", "2 Error Invalid boolean value maybe for variable 'CloseSapLogon'", "4 Success", "5 Error There is no connection to SAP"],
            lines.Where(line => !line.StartsWith("3 ")));
        // Only the start of instruction 3's message is compared.
        Assert.StartsWith("3 Error An error occurred trying to start process 'cscript.exe'", lines[2]);
    }

    [Fact]
    public async Task ChooseFileToSaveSavesTheBrowsersDownload()
    {
        // The server answers /report.txt with the report text and any other path with a page
        // holding a download link whose id is save.
        var (url, listener) = LocalHttp.Serve(request => Task.FromResult(request.RawUrl == "/report.txt"
            ? ("text/plain", "downloaded report")
            : ("text/html", "<a id='save' href='report.txt' download>Save</a>")));
        using var serving = listener;
        var saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.txt");

        // Instructions 1 and 2 open the page and click the link; only the lines from instruction 3
        // on are compared.
        var lines = await Play(
            new JObject { ["Kind"] = "Web", ["WebNavigation"] = true, ["NavigationUrl"] = url },
            new JObject
            {
                ["Kind"] = "Web", ["ActionType"] = "MouseAction", ["SubType"] = "Click", ["DomElementHtml"] = "<a id=\"save\" href=\"report.txt\" download>Save</a>",
                ["DomElementTagName"] = "a", ["DomElementText"] = "Save", ["DomElementXpath"] = "//a[@id='save']",
                ["Selectors"] = new JArray(new JObject { ["Type"] = "XPath", ["MustBeRunWith"] = "XPath", ["Value"] = "//a[@id='save']" })
            },
            Command("ChooseFileToSaveAsVariableCommand", $"Path={saved}"),
            Command("ChooseFileToSaveAsVariableCommand", $"Path={saved}"),
            Command("ChooseFileToSaveAsVariableCommand", "Sleep:Int=soon"));

        // The second save to the same path fails because the first one already wrote the file.
        Assert.Equal(["3 Success", $"4 Error The file '{saved}' already exists", "5 Error Invalid integer value soon for variable 'Sleep'"], lines[2..]);
        Assert.Equal("downloaded report", File.ReadAllText(saved));
    }

    /// <summary>
    /// These jobs call Windows (user32, winmm): here they give the error of the missing Windows library, after the
    /// mistakes their code checks first.
    /// </summary>
    [Theory]
    [InlineData("SoundCommand", new[] { "Path=/usr/share/sounds/bell.wav" }, "1 Error Unable to load shared library 'winmm.dll'")]
    [InlineData("SoundCommand", new[] { "Path:Bool=loud" }, "1 Error Invalid Sound command parameters")]
    [InlineData("ShowMessageCommand", new[] { "Title=Note", "Message=Saved" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("ShowConfirmDialogCommand", new[] { "Title=Note", "Message=Go on?" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("ShowConfirmDialogCommand", new[] { "Title:Int=Note" }, "1 Error Invalid popup command parameters")]
    [InlineData("ChooseFileToOpenVariableCommand", new[] { "Path=/etc/hostname", "CaptureTitle=Open" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("ChooseFileToOpenVariableCommand", new[] { "Sleep:Int=soon" }, "1 Error Invalid SetFileForOpenDialog command parameters")]
    [InlineData("ChooseFileToSaveAsVariableCommand", new[] { "Path=/tmp/saved.txt", "CaptureTitle=Save As" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("WindowsApplicationClickElementCommand", new[] { "WindowTitle=Calculator", "ElementName=OK", "ElementType=Button" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("WindowsApplicationClickElementCommand", new[] { "WindowTitle=Calculator", "ElementName=OK", "ElementType=Slider" }, "1 Error Unsupported element type Slider")]
    [InlineData("WindowsApplicationEnterTextCommand", new[] { "WindowTitle=Calculator", "TextField=12" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("WindowsApplicationEnterTextCommand", new[] { "AppendText:Bool=maybe" }, "1 Error Invalid WindowsApplicationEnterText command parameters")]
    [InlineData("WindowsApplicationSelectDropdownCommand", new[] { "WindowTitle=Calculator", "ElementName=Mode", "Value=Scientific" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("WindowsApplicationSelectDropdownCommand", new[] { "Value:Int=Scientific" }, "1 Error Invalid WindowsApplicationSelectDropdown command parameters")]
    [InlineData("WindowsApplicationSendKeysCommand", new[] { "WindowTitle=Calculator", "Keys=[\"Ctrl\",\"S\"]" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("WindowsApplicationSendKeysCommand", new[] { "WindowTitle=Calculator", "Keys=" }, "1 Error Invalid WindowsApplicationSendKeys command parameters")]
    [InlineData("WindowsApplicationSetCheckboxCommand", new[] { "WindowTitle=Calculator", "ElementName=Grid", "Checked:Bool=true" }, "1 Error Unable to load shared library 'user32.dll'")]
    [InlineData("WindowsApplicationSetCheckboxCommand", new[] { "Checked:Bool=yes" }, "1 Error Invalid WindowsApplicationSetCheckbox command parameters")]
    public async Task WindowsJobsGiveAnErrorResultHere(string commandType, string[] variables, string printed)
    {
        // Each case plays one command, expects exactly one line, and compares only its start.
        Assert.StartsWith(printed, (await Play(Command(commandType, variables))).Single());
    }
}
