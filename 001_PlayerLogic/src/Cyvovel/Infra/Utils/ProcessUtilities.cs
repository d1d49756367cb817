using System.Diagnostics;
using NLog;

namespace Cyvovel.Infra.Utils;

public static class ProcessUtilities
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Ends every process of that name together with the processes it started.
    /// </summary>
    public static void KillProcessTree(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                {
                    // The process may have ended meanwhile or belong to another user.
                    Logger.Warn(ex, $"Could not end process {processName} ({process.Id})");
                }
            }
        }
    }
}
