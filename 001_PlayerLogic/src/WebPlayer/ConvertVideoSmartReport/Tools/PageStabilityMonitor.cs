/*
 * Runs browser actions through Playwright and then waits until the page looks settled. It judges
 * this either by a URL change followed by a load state, or by an in-page script that watches DOM
 * mutations and scroll events until both go quiet. ExecuteAndSettleAsync runs the caller's action
 * and polls for navigation, using the quiet check only when the URL stayed the same.
 * WaitForStableAsync runs the quiet check alone, with longer windows. Failures of the quiet check
 * are swallowed with a short pause.
 */
using Microsoft.Playwright;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Tools
{
    /// <summary>
    /// Holds no state; each call creates its own observer and listeners inside the page.
    /// </summary>
    public static class PageStabilityMonitor
    {
        /// <summary>
        /// Executes an action and waits for the resulting page to become stable.
        /// Detects three cases: navigation, DOM mutations, and CSS scroll animations.
        /// </summary>
        public static async Task<bool> ExecuteAndSettleAsync(IPage page, Func<Task> action, int maxWaitMs = 5000)
        {
            // Read before the action so that any later difference in page.Url counts as
            // navigation.
            string initialUrl = page.Url;

            // Exceptions from the action are not caught and reach the caller.
            await action();

            // Give the page up to 1s to trigger navigation or start mutations
            // Case 1: Navigation
            for (int elapsed = 0; page.Url == initialUrl && elapsed < 1000; elapsed += 100)
            {
                // Polls every 100 ms for at most ten checks and stops early once the URL differs.
                // For example, a URL change at 250 ms ends the loop after the third delay, at
                // about 300 ms.
                await Task.Delay(100);
            }

            if (page.Url != initialUrl)
            {
                try
                {
                    // Network-idle is bounded by maxWaitMs; true tells the caller that navigation
                    // was detected.
                    await page.WaitForLoadStateAsync(LoadState.NetworkIdle, new() { Timeout = maxWaitMs });
                    return true;
                }
                catch (System.TimeoutException)
                {
                    // Falls back to the earlier DOMContentLoaded state with Playwright's default
                    // timeout, which is not caught here. It still returns true, because navigation
                    // did happen.
                    await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                    return true;
                }
            }

            // Case 2: DOM mutations and/or CSS/JS animations without navigation
            try
            {
                // The promise resolves once 300 ms pass with no mutation and 200 ms pass with no
                // scroll; each event restarts its own timer. The 2000 ms hard stop resolves
                // anyway, so a page that keeps animating ends near 2 s rather than at maxWaitMs.
                // For example, mutations every 100 ms that stop at 1 s settle at about 1.3 s.
                await page.WaitForFunctionAsync(@"() => {
                    return new Promise((resolve) => {
                        let domTimeout;
                        let scrollTimeout;
                        let lastScrollY = window.scrollY;
                        let domSettled = false;
                        let scrollSettled = false;

                        const resolveIfDone = () => {
                            if (domSettled && scrollSettled) {
                                observer.disconnect();
                                window.removeEventListener('scroll', onScroll, true);
                                clearTimeout(hardStop);
                                resolve(true);
                            }
                        };

                        const observer = new MutationObserver(() => {
                            domSettled = false;
                            clearTimeout(domTimeout);
                            domTimeout = setTimeout(() => { domSettled = true; resolveIfDone(); }, 300);
                        });
                        observer.observe(document.documentElement, { attributes: true, childList: true, subtree: true });
                        domTimeout = setTimeout(() => { domSettled = true; resolveIfDone(); }, 300);

                        const onScroll = () => {
                            scrollSettled = false;
                            lastScrollY = window.scrollY;
                            clearTimeout(scrollTimeout);
                            scrollTimeout = setTimeout(() => { scrollSettled = true; resolveIfDone(); }, 200);
                        };
                        window.addEventListener('scroll', onScroll, true);
                        scrollTimeout = setTimeout(() => { scrollSettled = true; resolveIfDone(); }, 200);

                        const hardStop = setTimeout(() => {
                            observer.disconnect();
                            window.removeEventListener('scroll', onScroll, true);
                            resolve(true);
                        }, 2000);
                    });
                }", null, new() { Timeout = maxWaitMs });
            }
            catch (Exception)
            {
                // Any error, including a maxWaitMs below the script's own timers, only costs a 300
                // ms pause before continuing.
                await Task.Delay(300);
            }

            // False means no navigation was seen, whether or not the quiet check finished cleanly.
            return false;
        }

        /// <summary>
        /// Waits for the page to be fully stable (no navigation, no DOM mutations, no CSS animations)
        /// within <paramref name="maxWaitMs"/>. Unlike ExecuteAndSettleAsync, this does not perform
        /// any action — it only observes after the page is already in its target state.
        /// </summary>
        public static async Task WaitForStableAsync(IPage page, int maxWaitMs = 5000)
        {
            try
            {
                // Uses the same logic with a 500 ms DOM window and a 3000 ms hard stop. For
                // example, a mutation at 400 ms pushes DOM settling to 900 ms.
                await page.WaitForFunctionAsync(@"() => {
                    return new Promise((resolve) => {
                        let domTimeout;
                        let scrollTimeout;
                        let domSettled = false;
                        let scrollSettled = false;

                        const resolveIfDone = () => {
                            if (domSettled && scrollSettled) {
                                observer.disconnect();
                                window.removeEventListener('scroll', onScroll, true);
                                clearTimeout(hardStop);
                                resolve(true);
                            }
                        };

                        const observer = new MutationObserver(() => {
                            domSettled = false;
                            clearTimeout(domTimeout);
                            domTimeout = setTimeout(() => { domSettled = true; resolveIfDone(); }, 500);
                        });
                        observer.observe(document.documentElement, { attributes: true, childList: true, subtree: true });
                        domTimeout = setTimeout(() => { domSettled = true; resolveIfDone(); }, 500);

                        const onScroll = () => {
                            scrollSettled = false;
                            clearTimeout(scrollTimeout);
                            scrollTimeout = setTimeout(() => { scrollSettled = true; resolveIfDone(); }, 200);
                        };
                        window.addEventListener('scroll', onScroll, true);
                        scrollTimeout = setTimeout(() => { scrollSettled = true; resolveIfDone(); }, 200);

                        const hardStop = setTimeout(() => {
                            observer.disconnect();
                            window.removeEventListener('scroll', onScroll, true);
                            resolve(true);
                        }, 3000);
                    });
                }", null, new() { Timeout = maxWaitMs });
            }
            catch (Exception)
            {
                // Errors are swallowed, so the method returns normally whether or not the page
                // ever settled.
                await Task.Delay(300);
            }
        }
    }
}
