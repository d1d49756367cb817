/*
 * Attaches Playwright to a Chromium-family browser that is already running, using the debugger
 * address of an integrator resolved from the IoC container, and keeps one current tab in Page.
 * CreateAsync builds the session and takes the browser's first context and that context's first
 * page; it does not launch anything. NewTab, SwitchTab and CloseTab each change which page Page
 * refers to, and callers act on Page. DisposeAsync closes the shared context unless CloseBrowser
 * ran first, then disposes the Playwright instance.
 */
using System.Threading.Tasks;
using Microsoft.Playwright;
using NLog;
using PlayerLogic.Interfaces.WebPlayer;
using Cyvovel.Infra.IoC;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Browser
{
    public class BrowserSession : IAsyncDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private IPlaywright _pw;
        private IBrowser _browser;
        private IBrowserContext _context;
        private bool _isBrowserClosed = false;

        public IPage Page { get; private set; }
        public IBrowserContext Context { get; private set; }
        /// <summary>
        /// True while the attached browser is connected and the current page is open.
        /// </summary>
        public bool IsAlive
        {
            get { return _browser != null && _browser.IsConnected && Page != null && !Page.IsClosed; }
        }

        public static async Task<BrowserSession> CreateAsync()
        {
            var integratorsRepo = IocContainer.Resolve<IWebAutomationIntegratorsRepository>();
            var integrator = await integratorsRepo.GetChromeOrEdgeIntegrator(true);
            var debuggerAddress = integrator.GetDebuggerAddress();

            var session = new BrowserSession();
            session._pw = await Microsoft.Playwright.Playwright.CreateAsync();
            // Connects over the Chrome DevTools Protocol to the running browser, putting an http
            // scheme in front of the integrator's address.
            session._browser = await session._pw.Chromium.ConnectOverCDPAsync("http://" + debuggerAddress);
            // Indexing throws if the browser exposes no context, or the context has no open page;
            // Context and _context hold the same object.
            session._context = session._browser.Contexts[0];
            session.Context = session._context;
            session.Page = session._context.Pages[0];
            return session;
        }

        public async Task NewTab()
        {
            // The previous page stays open and can still be reached through SwitchTab.
            Page = await _context.NewPageAsync();
        }

        public void SwitchTab(int index)
        {
            // Checked against the pages open right now, so with two tabs only 0 and 1 pass and
            // index 2 is rejected.
            if (index < 0 || index >= _context.Pages.Count)
            {
                logger.Error($"Attempted to switch to tab #{index}, but only {_context.Pages.Count} tabs are open.");
                throw new IndexOutOfRangeException($"Tab with index {index} doesn't exist");
            }
            Page = _context.Pages[index];
        }

        public async Task CloseTab()
        {
            await Page.CloseAsync();
            // After the close, the last page in the context's list becomes current. If no page
            // remains, Page still refers to the closed page, so IsAlive reads false.
            if (_context.Pages.Count > 0)
            {
                Page = _context.Pages[_context.Pages.Count - 1];
                await Page.BringToFrontAsync();
            }
        }

        /// <summary>
        /// Marks the browser as closed, so disposing the session no longer closes the browser context.
        /// </summary>
        public async Task CloseBrowser()
        {
            try
            {
                _isBrowserClosed = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error closing the browser");
            }
        }

        public async ValueTask DisposeAsync()
        {
            // _isBrowserClosed is set only by CloseBrowser.
            if (!_isBrowserClosed)
            {
                try
                {
                    await _context.CloseAsync();
                }
                catch
                {
                }
            }

            // Runs whether or not closing the context threw.
            try
            {
                _pw.Dispose();
            }
            catch
            {
            }
        }
    }
}
