/*
 * Owns one Playwright browser and its single context for recording and replay, launching them
 * lazily through EnsureContextAsync and tearing them down through StopAsync or a relaunch.
 * EnsureContextAsync must come first, because the init-script and recording-flag methods do
 * nothing while no context exists. Pages talk back through three exposed bindings. Each one
 * forwards to the OnRecordEvent, OnRecordLog or OnRecorderHostMessage property, read at call time,
 * so handlers can be assigned after launch. DisposeInternalsAsync runs on every relaunch and stop,
 * clearing those handlers, the once-only script flags and the process marker file that ties the
 * running browser to this session.
 */
using NLog;
using Cyvovel.Infra.Interfaces;
using Cyvovel.Infra.Log;
using TelraVan.WebRecorder;
using System.Text.Json;

namespace PlayerLogic.WebPlayer.Playwright
{
    public sealed class PlaywrightBrowserProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Marker file that records the browser process of the current session.
        /// Format: "ProcessId,StartTicks" of the browser process — the pid alone can't be trusted, since Windows reuses pids.
        /// Lives in LocalAppData.
        /// </summary>
        private static readonly string BrowserProcessMarkerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cyvovel", "PlaywrightRecordingProfile.lock");

        private readonly IPlayerSettingsProvider _playerSettingsProvider;

        /// <summary>
        /// Created together by EnsureContextAsync and nulled together by DisposeInternalsAsync; a
        /// non-null _playwright with a disconnected browser is how a dead earlier launch is
        /// recognized.
        /// </summary>
        private Microsoft.Playwright.IPlaywright? _playwright;
        private Microsoft.Playwright.IBrowser? _browser;
        private Microsoft.Playwright.IBrowserContext? _context;
        /// <summary>
        /// Once-per-context guards for the two init scripts; a fresh context carries none of the
        /// earlier scripts, so both are reset whenever a new context is made.
        /// </summary>
        private bool _recordBundleAdded;
        private bool _recorderBridgeScriptAdded;

        /// <summary>
        /// False before launch, after stop, and once the browser process has exited or been killed,
        /// even while _context is still set.
        /// </summary>
        public bool IsStarted => _browser?.IsConnected == true;

        public Microsoft.Playwright.IBrowserContext? Context => _context;
        /// <summary>
        /// Emptied by StopAsync; a relaunch inside EnsureContextAsync leaves it untouched.
        /// </summary>
        public PlaywrightTabRegistry Tabs { get; } = new PlaywrightTabRegistry();
        /// <summary>
        /// Invoked from the exposed page bindings; DisposeInternalsAsync resets all three to null,
        /// so they must be assigned again after any relaunch or stop.
        /// </summary>
        public Func<Microsoft.Playwright.BindingSource, string, Task>? OnRecordEvent { get; set; }
        public Action<Microsoft.Playwright.BindingSource, string>? OnRecordLog { get; set; }
        public Func<Microsoft.Playwright.BindingSource, JsonElement, Task<object?>>? OnRecorderHostMessage { get; set; }

        public PlaywrightBrowserProvider(IPlayerSettingsProvider playerSettingsProvider)
        {
            _playerSettingsProvider = playerSettingsProvider;
        }

        public async Task<Microsoft.Playwright.IBrowserContext> EnsureContextAsync(WebRecorderBrowserType browserType)
        {
            // Reuse the existing context only while its browser process is still alive — a context left behind
            // by a crashed or externally killed browser must not be handed back
            if (_context is not null && IsStarted)
            {
                Logger.Debug(LogCyvovelContext.None, "[PlaywrightBrowserProvider] Context already exists and browser is connected; reusing.");
                return _context;
            }

            // Reached with _playwright set only when an earlier launch exists whose browser has
            // disconnected or whose context is gone; handlers, flags and marker are torn down with
            // it before the new launch.
            if (_playwright is not null)
            {
                Logger.Info(LogCyvovelContext.None, "[PlaywrightBrowserProvider] Previous browser is gone; discarding before relaunching.");
                await DisposeInternalsAsync();
            }

            // The browser type only shapes the plan's channel and arguments; the launch below
            // always goes through Playwright's Chromium type.
            var plan = PlaywrightLaunchPlan.For(browserType, enableWebpageNotifications: false, automationMode: AutomationMode.IsEnabled);
            Logger.Info(LogCyvovelContext.None, $"[PlaywrightBrowserProvider] Launching: {plan}");

            // Settings are read fresh on every launch, so a changed executable path or headless
            // flag takes effect at the next relaunch.
            var settings = _playerSettingsProvider.GetSettings();
            _playwright = await Microsoft.Playwright.Playwright.CreateAsync();
            _browser = await _playwright.Chromium.LaunchAsync(new Microsoft.Playwright.BrowserTypeLaunchOptions
            {
                // A browser program named in the settings is launched as it is, in place of the channel.
                Channel = string.IsNullOrEmpty(settings.BrowserExecutablePath) ? plan.Channel : null,
                ExecutablePath = string.IsNullOrEmpty(settings.BrowserExecutablePath) ? null : settings.BrowserExecutablePath,
                Headless = settings.Headless,
                Args = plan.Args
            });

            // NoViewport lets pages follow the real window size instead of a fixed emulated
            // viewport.
            _context = await _browser.NewContextAsync(new Microsoft.Playwright.BrowserNewContextOptions
            {
                ViewportSize = Microsoft.Playwright.ViewportSize.NoViewport,
                // Many sites under test run over HTTPS with internal/self-signed certs. A scripted or recorded
                // navigation must not die on ERR_CERT_AUTHORITY_INVALID.
                IgnoreHTTPSErrors = true
            });

            // Must be registered before any page.goto(), so early content-script logs are not lost while
            // waiting for a later EnsureRecordBundleAsync() call.
            await _context.ExposeBindingAsync<string, Task>("cyvovelRecordEvent", async (source, json) =>
            {
                // Read when the page calls, so an event arriving before a handler is assigned is
                // dropped without error.
                if (OnRecordEvent is not null)
                {
                    await OnRecordEvent(source, json);
                }
            });

            await _context.ExposeBindingAsync<string>("cyvovelRecordLog", (source, line) =>
            {
                OnRecordLog?.Invoke(source, line);
            });

            await _context.ExposeBindingAsync<JsonElement, Task<object?>>("__cyvovelRecorderHost", async (source, message) =>
            {
                if (OnRecorderHostMessage is not null)
                {
                    return await OnRecorderHostMessage(source, message);
                }

                // Without a handler the page still receives a resolved reply rather than a failed
                // call.
                return new { ok = true };
            });

            // Guarantees the new context receives both init scripts on the next Ensure call,
            // whatever the flags held before.
            _recordBundleAdded = false;
            _recorderBridgeScriptAdded = false;
            // Blocks on two CDP round trips; any failure there only logs a warning and the launch
            // still succeeds.
            WriteBrowserProcessMarker(_context);
            Logger.Info(LogCyvovelContext.None, "[PlaywrightBrowserProvider] Browser started. version=" + _browser!.Version);
            return _context;
        }

        /// <summary>
        /// Called before EnsureContextAsync, this returns without remembering the script, so it
        /// must be called again once a context exists. Playwright init scripts run in documents
        /// created afterwards, not in pages already loaded.
        /// </summary>
        public async Task EnsureRecordBundleAsync(string bundleScript)
        {
            if (_recordBundleAdded || _context is null)
            {
                return;
            }

            await _context.AddInitScriptAsync(bundleScript);
            _recordBundleAdded = true;
        }

        /// <summary>
        /// Same once-per-context pattern as EnsureRecordBundleAsync but with its own flag, so each
        /// script is added independently.
        /// </summary>
        public async Task EnsureRecorderBridgeScriptAsync(string script)
        {
            if (_recorderBridgeScriptAdded || _context is null)
            {
                return;
            }

            await _context.AddInitScriptAsync(script);
            _recorderBridgeScriptAdded = true;
        }

        /// <summary>
        /// Only pages and frames open at this moment are updated; a page or frame created later
        /// does not get the assignment from this call.
        /// </summary>
        public async Task SetRecordingActiveAsync(bool active)
        {
            if (_context is null)
            {
                return;
            }

            var js = active
                ? "window.__cyvovelRecordingActive = true;"
                : "window.__cyvovelRecordingActive = false;";

            foreach (var page in _context.Pages)
            {
                foreach (var frame in page.Frames)
                {
                    try
                    {
                        await frame.EvaluateAsync(js);
                    }
                    catch
                    {
                        // Frame may have navigated; ignore
                    }
                }
            }
        }

        /// <summary>
        /// Recording is switched off first, while frames can still be evaluated; after
        /// DisposeInternalsAsync, _context is null and that call would do nothing.
        /// </summary>
        public async Task StopAsync()
        {
            await SetRecordingActiveAsync(false);
            await DisposeInternalsAsync();
            // Tab ids refer to pages of the closed context, so the registry is emptied after
            // disposal.
            Tabs.Clear();
            Logger.Info(LogCyvovelContext.None, "[PlaywrightBrowserProvider] Stopped.");
        }

        private async Task DisposeInternalsAsync()
        {
            // Removed up front; the close and dispose calls below swallow their exceptions, so
            // teardown always reaches the resets at the end.
            DeleteBrowserProcessMarker();

            if (_context is not null)
            {
                try { await _context.CloseAsync(); } catch { }
                _context = null;
            }

            if (_browser is not null)
            {
                try { await _browser.DisposeAsync(); } catch { }
                _browser = null;
            }

            _playwright?.Dispose();
            _playwright = null;
            _recordBundleAdded = false;
            _recorderBridgeScriptAdded = false;
            // Dropping the handlers here means a relaunch inside EnsureContextAsync also leaves
            // them null.
            OnRecordEvent = null;
            OnRecordLog = null;
            OnRecorderHostMessage = null;
        }

        /// <summary>
        /// Falls back to Chromium when the setting is empty or Enum.Parse rejects it; names match
        /// in any case, and a numeric string parses to that underlying value.
        /// </summary>
        public WebRecorderBrowserType GetConfiguredBrowserType()
        {
            var settings = _playerSettingsProvider.GetSettings();
            var value = settings.WebPlayerBrowser;
            if (string.IsNullOrEmpty(value))
            {
                return WebRecorderBrowserType.Chromium;
            }

            try
            {
                return (WebRecorderBrowserType)Enum.Parse(typeof(WebRecorderBrowserType), value, ignoreCase: true);
            }
            catch
            {
                return WebRecorderBrowserType.Chromium;
            }
        }

        /// <summary>
        /// Records the browser process as "pid,startTicks" via CDP. The start time is part of the identity,
        /// so a reused pid is not mistaken for the browser process.
        /// </summary>
        private void WriteBrowserProcessMarker(Microsoft.Playwright.IBrowserContext context)
        {
            try
            {
                // Synchronous waits on the async CDP calls keep this method void, blocking the
                // caller of EnsureContextAsync until both replies arrive.
                var session = context.Browser!.NewBrowserCDPSessionAsync().GetAwaiter().GetResult();
                var info = session.SendAsync("SystemInfo.getProcessInfo").GetAwaiter().GetResult();
                // If no entry has type "browser", FirstOrDefault yields a default JsonElement and
                // GetProperty throws into the warning below; pid stays null only when info itself
                // is null.
                int? pid = info?.GetProperty("processInfo").EnumerateArray()
                    .FirstOrDefault(p => p.GetProperty("type").GetString() == "browser")
                    .GetProperty("id").GetInt32();

                if (pid.HasValue)
                {
                    // GetProcessById throws if the process has already exited, and WriteAllText
                    // throws if the folder can't be written; both end in the warning below.
                    var process = System.Diagnostics.Process.GetProcessById(pid.Value);
                    File.WriteAllText(BrowserProcessMarkerPath, $"{pid.Value},{process.StartTime.Ticks}");
                }
            }
            catch (Exception ex)
            {
                // Best-effort: a missing marker just means this browser can't be recognized on the next app start
                Logger.Warn(ex, LogCyvovelContext.None,
                    "[PlaywrightBrowserProvider] Failed to write the browser process marker — orphan detection won't work if the app restarts");
            }
        }

        private static void DeleteBrowserProcessMarker()
        {
            // File.Delete does not throw for a missing file, so the catch only covers cases such
            // as a locked file or a missing folder.
            try { File.Delete(BrowserProcessMarkerPath); }
            catch { /* already gone */ }
        }
    }
}
