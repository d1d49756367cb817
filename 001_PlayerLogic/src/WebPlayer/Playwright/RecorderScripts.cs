using System.Text;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// The WebRecorder content scripts the Playwright player injects on every page.
/// </summary>
public static class RecorderScripts
{
    private const string JQueryFileName = "jquery-3.6.0.min.js";

    /// <summary>
    /// Binds the recorder's jQuery to local names and hands <c>jQuery</c> and <c>$</c> back
    /// to whatever the page itself had loaded.
    /// </summary>
    private static readonly string GiveBackThePagesJQuery = string.Join(
        Environment.NewLine,
        "  const jQuery = window.jQuery.noConflict(true);",
        "  const $ = jQuery;");

    /// <summary>
    /// In load order; injected.js is loaded last.
    /// </summary>
    public static readonly IReadOnlyList<string> FileNames =
    [
        "playwright-runtime-shim.js",
        JQueryFileName,
        "logger.js",
        "utils.js",
        "capture.js",
        "record.js",
        "content_script.js",
        "injected.js",
    ];

    /// <summary>The recorder scripts shipped beside the application.</summary>
    public static string DefaultDirectory(string applicationDirectory)
    {
        return Path.Combine(applicationDirectory, "Extension", "js");
    }

    /// <summary>
    /// <para>
    /// Every recorder file in <see cref="FileNames"/> order, each read from disk.
    ///
    /// Read per injection rather than held in a field: they change rarely, a recording is a
    /// human-paced session, and a file rebuilt in place then takes effect on the next launch
    /// without restarting the player.
    /// </para>
    /// </summary>
    public static string Compose(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A directory is required.", nameof(directory));
        }

        // All names are checked up front so one exception lists every missing file rather than the
        // first.
        var missing = FileNames
            .Where(name => !File.Exists(Path.Combine(directory, name)))
            .ToList();

        if (missing.Count > 0)
        {
            throw new FileNotFoundException(
                $"The Playwright recorder cannot be injected: {string.Join(", ", missing)} " +
                $"missing from '{directory}'.");
        }

        var composed = new StringBuilder();
        composed.AppendLine("(() => {");
        composed.AppendLine("  let __cyvovelStarted = false;");
        composed.AppendLine("  const __cyvovelStart = () => {");
        composed.AppendLine("    if (__cyvovelStarted) { return; }");
        composed.AppendLine("    __cyvovelStarted = true;");
        // The start function body is deliberately indented like the outer scope; the files run
        // inside it, so their top-level names stay local to the closure.
        composed.AppendLine("  const __cyvovelRecorderFiles = [];");

        foreach (string fileName in FileNames)
        {
            string script = File.ReadAllText(Path.Combine(directory, fileName));
            composed.AppendLine($"  // ---------------- {fileName}");
            composed.AppendLine(script);
            // File names are pasted into a single-quoted JS string, so a name must not contain a
            // quote.
            composed.AppendLine($"  __cyvovelRecorderFiles.push('{fileName}');");

            if (fileName == JQueryFileName)
            {
                // noConflict must run straight after jQuery loads, before later files or the page
                // can see the recorder's copy as the global.
                composed.AppendLine(GiveBackThePagesJQuery);
            }
        }

        // Page.AddInitScriptAsync runs before the DOM exists. The recorder subscribes to
        // document events and calls into the page, so it starts once the document is parsed.
        composed.AppendLine("  window.__cyvovelRecorderLoaded = __cyvovelRecorderFiles;");
        composed.AppendLine("  };");
        composed.AppendLine("  if (typeof document !== 'undefined' && document.documentElement) {");
        composed.AppendLine("    __cyvovelStart();");
        composed.AppendLine("  } else {");
        composed.AppendLine("    const __cyvovelPoll = setInterval(() => {");
        composed.AppendLine("      if (typeof document !== 'undefined' && document.documentElement) {");
        composed.AppendLine("        clearInterval(__cyvovelPoll);");
        composed.AppendLine("        __cyvovelStart();");
        composed.AppendLine("      }");
        // A 1 ms poll; browsers clamp it, but it fires until documentElement appears or
        // DOMContentLoaded clears it.
        composed.AppendLine("    }, 1);");
        composed.AppendLine("    if (typeof document !== 'undefined' && document.addEventListener) {");
        // DOMContentLoaded starts the recorder as well as the poll; __cyvovelStarted keeps it
        // to a single start.
        composed.AppendLine("      document.addEventListener('DOMContentLoaded', () => {");
        composed.AppendLine("        clearInterval(__cyvovelPoll);");
        composed.AppendLine("        __cyvovelStart();");
        composed.AppendLine("      }, { once: true });");
        composed.AppendLine("    }");
        composed.AppendLine("  }"); // else
        composed.AppendLine("})();");
        return composed.ToString();
    }
}
