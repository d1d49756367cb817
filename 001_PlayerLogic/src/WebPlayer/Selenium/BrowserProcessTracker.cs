/*
 * Finds the browser processes started for one script by asking WMI for processes with the
 * browser's executable name whose command line carries a "--scriptpid-N" marker.
 * GetTrackedBrowserProcesses does the lookup and returns a Process for each match.
 * IsAnyTrackedBrowserAlive runs the same lookup again on every call and reports whether any result
 * has not exited.
 */
using Cyvovel.Infra.Data.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
namespace PlayerLogic.WebPlayer.Selenium
{
  public static class BrowserProcessTracker
  {
    public static List<Process> GetTrackedBrowserProcesses(BrowserType browserType, int scriptPid)
    {
      string? browserProcessName = GetBrowserProcessName(browserType);
      // Browser types without an executable name, meaning anything but Chrome and Edge, give an
      // empty list without querying WMI.
      if (browserProcessName == null)
        return [];

      var trackedBrowserProcesses = new List<Process>();
      string markerArg = $"--scriptpid-{scriptPid}";

      using (var mos = new ManagementObjectSearcher(
          $"SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = '{browserProcessName}'"))
      {
        foreach (var obj in mos.Get())
        {
          string? cmdLine = obj["CommandLine"]?.ToString();
          // Processes whose command line cannot be read come back null or empty and are skipped.
          if (string.IsNullOrEmpty(cmdLine)) continue;

          // The marker must not be followed by a digit, so script 12 does not match
          // "--scriptpid-123".
          if (Regex.IsMatch(cmdLine, Regex.Escape(markerArg) + @"(?!\d)"))
          {
            int pid = Convert.ToInt32(obj["ProcessId"]);
            try
            {
              // GetProcessById throws if the process ended between the query and this lookup, so
              // such processes are left out of the list.
              var proc = Process.GetProcessById(pid);
              trackedBrowserProcesses.Add(proc);
            }
            catch
            {
              // Possibly already exited
            }
          }
        }
      }

      return trackedBrowserProcesses;
    }

    public static bool IsBrowserProcessAlive(Process process)
    {
      try
      {
        // HasExited can itself throw, and the catch below then counts the process as not alive.
        if (process.HasExited) return false;
        return true;
      }
      catch
      {
        return false;
      }
    }

    public static bool IsAnyTrackedBrowserAlive(BrowserType browserType, int scriptPid)
    {
      var processes = GetTrackedBrowserProcesses(browserType, scriptPid);
      return processes.Any(p => IsBrowserProcessAlive(p));
    }

    private static string? GetBrowserProcessName(BrowserType browserType)
    {
      string? browserProcessName = null;
      switch (browserType)
      {
        case BrowserType.Chrome:
          browserProcessName = "chrome.exe";
          break;
        case BrowserType.Edge:
          browserProcessName = "msedge.exe";
          break;
        default:
          break;
      }

      return browserProcessName;
    }
  }
}
