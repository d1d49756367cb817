/*
 * Wraps Chrome and Edge command execution so that, once a page turns out to have replaced native
 * DOM prototype members with script functions, element commands run while those members are
 * swapped back to untouched versions taken from a hidden iframe. Run and RunAsync first pass each
 * command through Plan, which may rewrite clicks, typing, element pointer origins and
 * element-taking scripts. Invoke then opens a scope with Begin, which injects the swap for the
 * outermost element command; End restores the page's members when the shared depth count falls
 * back to zero. A stale-element error triggers detection and one replanned retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Edge;

namespace PlayerLogic.WebPlayer.Selenium
{
    /// <summary>
    /// Works around page scripts that replace native DOM members (synthetic Shadow DOM polyfills do this),
    /// which makes the browser driver report previously obtained elements as stale.
    ///
    /// Once such replaced members are detected, the page's replacements are swapped for the true platform
    /// members of a hidden iframe for the duration of each element command, then restored.
    /// It is disabled unless some replaced member is detected.
    /// </summary>
    public sealed class NativeDomScope
    {
        /// <summary>
        /// Key under which an element id is wrapped in script arguments, and the key
        /// RewritePointerOrigins looks for inside an action's origin map.
        /// </summary>
        private const string ElementKey = "element-6066-11e4-a52e-4f735466cecf";
        /// <summary>
        /// Prefix on the scripts this class sends itself; Plan does not wrap a script that starts
        /// with it, so helper scripts reach the page unchanged.
        /// </summary>
        private const string CyvovelScriptMarker = "/*cyvovel-native-dom*/";

        /// <summary>
        /// Sets up window.__cyvovelNativeDom once per page. For each listed interface, a property
        /// is redefined with the iframe's descriptor when the page's getter or value is a function
        /// whose source text lacks "native code". Both descriptors are kept so pageOn and nativeOn
        /// can flip between them. Returns 'already', 'swapped N' with N redefined members, or
        /// 'error …'.
        /// </summary>
        private const string SwapScript = CyvovelScriptMarker + @"
            try {
                if (window.__cyvovelNativeDom) return 'already';
                var f = document.createElement('iframe'); f.style.display = 'none';
                (document.documentElement || document.body).appendChild(f);
                var saved = { frame: f, list: [] };
                saved.pageOn = function () { saved.list.forEach(function (e) { try { Object.defineProperty(e[0], e[1], e[2]); } catch (x) { } }); };
                saved.nativeOn = function () { saved.list.forEach(function (e) { try { Object.defineProperty(e[0], e[1], e[3]); } catch (x) { } }); };
                window.__cyvovelNativeDom = saved;
                ['Node','Element','HTMLElement','ShadowRoot','DocumentFragment','HTMLSlotElement'].forEach(function (n) {
                    var mine = window[n], clean = f.contentWindow[n];
                    if (!mine || !clean) return;
                    Object.getOwnPropertyNames(clean.prototype).forEach(function (k) {
                        var da = Object.getOwnPropertyDescriptor(mine.prototype, k), db = Object.getOwnPropertyDescriptor(clean.prototype, k);
                        if (!da || !db) return;
                        var fa = da.get || da.value;
                        if (typeof fa !== 'function' || /native code/.test(Function.prototype.toString.call(fa))) return;
                        try { Object.defineProperty(mine.prototype, k, db); saved.list.push([mine.prototype, k, da, db]); } catch (e) { }
                    });
                });
                return 'swapped ' + saved.list.length;
            } catch (e) { return 'error ' + e; }";

        /// <summary>
        /// Puts the page's descriptors back, removes the iframe and deletes the global, so the next
        /// SwapScript builds a fresh swap; returns 'nothing' when no swap is installed.
        /// </summary>
        private const string RestoreScript = CyvovelScriptMarker + @"
            try {
                var s = window.__cyvovelNativeDom;
                if (!s) return 'nothing';
                s.pageOn();
                try { s.frame.remove(); } catch (x) { }
                delete window.__cyvovelNativeDom;
                return 'restored';
            } catch (e) { return 'error ' + e; }";

        /// <summary>
        /// Probes Node.prototype.parentNode alone: true when it has a getter whose source text
        /// lacks "native code".
        /// </summary>
        private const string DetectScript = CyvovelScriptMarker
            + "var d = Object.getOwnPropertyDescriptor(Node.prototype, 'parentNode');"
            + "return !!d && typeof d.get === 'function' && !/native code/.test(Function.prototype.toString.call(d.get));";

        /// <summary>
        /// Scrolls the element into view and returns [true, x, y] for the center of its first
        /// client rect, clamped into the viewport. Returns [false] inside a child frame, for a
        /// missing or zero-size rect, or, when the second argument is true, when the element at
        /// that point is neither the element nor its ancestor or descendant. Example: left 50,
        /// width 100, innerWidth 80 gives x = min(max(100, 0), 79) = 79.
        /// </summary>
        private const string CenterScript = CyvovelScriptMarker + @"
            var e = arguments[0];
            if (window.top !== window || !e || !e.getClientRects) return [false];
            if (e.scrollIntoView) e.scrollIntoView({ block: 'nearest', inline: 'nearest', behavior: 'instant' });
            var r = e.getClientRects()[0];
            if (!r || r.width === 0 || r.height === 0) return [false];
            var x = Math.min(Math.max(r.left + r.width / 2, 0), window.innerWidth - 1);
            var y = Math.min(Math.max(r.top + r.height / 2, 0), window.innerHeight - 1);
            if (arguments[1]) {
                var h = document.elementFromPoint(x, y);
                if (!h || !(e === h || e.contains(h) || h.contains(e))) return [false];
            }
            return [true, Math.round(x), Math.round(y)];";

        // Focuses the element with the page's own DOM members in place, then reports whether it holds the focus.
        private const string FocusScript = CyvovelScriptMarker + @"
            var e = arguments[0];
            if (!e || (e.type && String(e.type).toLowerCase() === 'file')) return false;
            if (document.activeElement !== e) {
                var s = window.__cyvovelNativeDom;
                if (s) s.pageOn();
                try {
                    e.focus();
                    try { if (typeof e.value === 'string' && e.setSelectionRange) e.setSelectionRange(e.value.length, e.value.length); } catch (x) { }
                } finally { if (s) s.nativeOn(); }
            }
            return document.activeElement === e || e.contains(document.activeElement);";

        /// <summary>
        /// Runs a script without arguments; both driver subclasses point it at their own
        /// ExecuteScript, so these scripts reach Run like any other command.
        /// </summary>
        private readonly Func<string, object> runScript;
        /// <summary>
        /// Diagnostic sink; detection, swap, restore and rewrite failures are reported here instead
        /// of being thrown.
        /// </summary>
        private readonly Action<string> log;

        /// <summary>
        /// Open ActiveScopes: the swap is injected on the step from 0 to 1 and restored on the
        /// return to 0, so nested element commands share one swap.
        /// </summary>
        private int depth;
        /// <summary>
        /// Whether the outermost Begin installed or found a swap; End restores only when this is
        /// set.
        /// </summary>
        private bool swapped;
        /// <summary>
        /// Set for the length of Plan, so helper commands that Plan sends through execute re-enter
        /// Plan and come back unrewritten.
        /// </summary>
        private bool planning;
        /// <summary>
        /// Guards depth and swapped in Begin and End.
        /// </summary>
        private readonly object sync = new object();

        // Set while a command is passed to the base driver, so nested commands bypass planning and swapping.
        private readonly AsyncLocal<bool> delegated = new AsyncLocal<bool>();

        public NativeDomScope(Func<string, object> runScript, Action<string> log)
        {
            this.runScript = runScript;
            this.log = log;
        }

        /// <summary>
        /// While false, Plan and Begin hand commands through unchanged; set by a positive
        /// detection, cleared by Disable or by a swap that finds nothing to redefine.
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>Forget the detection.</summary>
        public void Disable()
        {
            Enabled = false;
        }

        /// <summary>Detect once; afterwards every element command is swapped.  Returns true when it was just enabled.</summary>
        public bool TryEnable(string command, Dictionary<string, object> parameters)
        {
            // Detects only for commands that touch elements and only while disabled; Run uses it
            // after a stale-element error to decide whether a retry is worthwhile.
            return !Enabled && NeedsNativeDom(command, parameters) && TryEnable();
        }

        /// <summary>
        /// Returns false when already enabled, when detection is negative, and when the script
        /// throws; the exception is logged with only the first line of its message.
        /// </summary>
        public bool TryEnable(bool logWhenEnabled = true)
        {
            if (Enabled)
                return false;

            try
            {
                object replaced = this.runScript(DetectScript);

                // A non-bool result, such as null, counts as no replaced members.
                if (replaced is bool && (bool)replaced)
                {
                    Enabled = true;

                    if (logWhenEnabled)
                        LogEnabled();

                    return true;
                }
            }
            catch (Exception ex)
            {
                this.log("Could not check the page for replaced native DOM members: "
                    + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
            }

            return false;
        }

        public void LogEnabled()
        {
            this.log("The page replaces native DOM members (e.g. a synthetic shadow DOM polyfill), which makes "
                + "the browser driver report its elements as stale. Element commands will now run with the "
                + "browser's native DOM members temporarily restored.");
        }

        /// <summary>
        /// Rewrites an element command before it is sent: clicks become pointer actions at the element's center,
        /// typing becomes key actions after focusing the element, element pointer origins become viewport
        /// coordinates, and scripts taking elements run with the page's own members in place.
        /// Every rewrite falls back to the plain command.
        /// </summary>
        internal (string Command, Dictionary<string, object> Parameters) Plan(string command,
            Dictionary<string, object> parameters,
            Func<string, Dictionary<string, object>, Response> execute)
        {
            // Re-entrant calls made through execute during planning, commands without parameters
            // and a disabled scope all keep the plain command.
            if (!Enabled || this.planning || parameters == null)
                return (command, parameters);

            try
            {
                this.planning = true;

                // requireHit makes CenterScript confirm that the element is really at its center
                // point before the click becomes a pointer action; otherwise the plain click is
                // sent.
                if (command == DriverCommand.ClickElement && parameters.TryGetValue("id", out object rawId)
                    && rawId is string elementId)
                {
                    (int X, int Y)? hit = Center(execute, elementId, requireHit: true);

                    // Enabled is checked again because the helper script ran through Begin, whose
                    // 'swapped 0' result can disable the scope; in that case the plain click is
                    // kept.
                    if (hit.HasValue && Enabled)
                        return (DriverCommand.Actions, PointerActions(hit.Value.X, hit.Value.Y));
                }
                else if (command == DriverCommand.SendKeysToElement
                    && parameters.TryGetValue("id", out object rawTarget)
                    && rawTarget is string targetId
                    && (parameters.TryGetValue("text", out object rawText) && rawText is string plain
                        ? plain
                        : parameters.TryGetValue("value", out object rawValue) && rawValue is System.Collections.IEnumerable chars
                            ? string.Concat(chars.Cast<object>().Select(c => c?.ToString()))
                            : null) is string text)
                {
                    // The text comes from "text", or else from joining the "value" sequence.
                    // FocusScript focuses the element and puts the caret at the end, and the keys
                    // become key actions only when it reports focus, so they reach that element.
                    object focused = RunWithElement(execute, FocusScript, targetId);

                    if (focused is bool && (bool)focused && Enabled)
                        return (DriverCommand.Actions, KeyActions(text));
                }
                else if (command == DriverCommand.Actions && RewritePointerOrigins(execute, parameters) && Enabled)
                {
                    // RewritePointerOrigins changed the step dictionaries in place, so the same
                    // parameters now carry viewport coordinates.
                    return (command, parameters);
                }
                else if (command == DriverCommand.ExecuteScript
                    && parameters.TryGetValue("script", out object rawScript)
                    && rawScript is string script
                    && !script.StartsWith(CyvovelScriptMarker, StringComparison.Ordinal)
                    && !script.StartsWith("/*cyvovel-wrapped*/", StringComparison.Ordinal)
                    && ContainsElement(parameters))
                {
                    // The command runs inside an active swap, so the wrapper switches the page's
                    // own members on for the user script and native ones back on afterwards. The
                    // second marker stops a wrapped script from being wrapped again.
                    string wrapped = "/*cyvovel-wrapped*/ var __pnd = window.__cyvovelNativeDom; "
                        + "if (__pnd) { __pnd.pageOn(); } try { return (function () {\n" + script
                        + "\n}).apply(this, arguments); } finally { if (__pnd) { __pnd.nativeOn(); } }";

                    // Only a copy gets the wrapped script, so the dictionary handed in keeps the
                    // original that Run replans from on a retry.
                    return (command, new Dictionary<string, object>(parameters) { ["script"] = wrapped });
                }
            }
            catch (Exception ex) when (!(ex is StaleElementReferenceException))
            {
                // Stale-element errors are not caught here, so they reach Run, which may enable
                // detection and retry; any other failure falls back to the plain command.
                this.log($"Native DOM input rewrite for '{command}' failed, using the plain command: "
                    + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
            }
            finally
            {
                this.planning = false;
            }

            return (command, parameters);
        }

        /// <summary>
        /// Null unless the script returns at least three values and the first is true;
        /// Convert.ToInt32 accepts whichever numeric type the driver returned.
        /// </summary>
        private (int X, int Y)? Center(Func<string, Dictionary<string, object>, Response> execute,
            string elementId, bool requireHit)
        {
            System.Collections.IEnumerable raw = RunWithElement(execute, CenterScript, elementId, requireHit) as System.Collections.IEnumerable;
            List<object> values = raw?.Cast<object>().ToList();

            if (values == null || values.Count < 3 || !(values[0] is bool) || !(bool)values[0])
                return null;

            return (Convert.ToInt32(values[1], CultureInfo.InvariantCulture), Convert.ToInt32(values[2], CultureInfo.InvariantCulture));
        }

        private static object RunWithElement(Func<string, Dictionary<string, object>, Response> execute,
            string script, string elementId, bool extra = false)
        {
            // Wrapping the id under ElementKey makes the driver pass a live element; extra becomes
            // the script's second argument, which CenterScript reads as requireHit.
            List<object> args = new List<object> { new Dictionary<string, object> { [ElementKey] = elementId }, extra };
            // Goes through execute, the driver's Execute override, so this helper call is itself
            // scoped and swapped like other element scripts.
            Response response = execute(DriverCommand.ExecuteScript,
                new Dictionary<string, object> { ["script"] = script, ["args"] = args });

            return response?.Value;
        }

        /// <summary>Pointer actions whose origin is an element: center the element first (fresh rect) and retarget at the viewport.</summary>
        private bool RewritePointerOrigins(Func<string, Dictionary<string, object>, Response> execute,
            Dictionary<string, object> parameters)
        {
            if (!parameters.TryGetValue("actions", out object raw) || !(raw is System.Collections.IEnumerable sources))
                return false;

            // Collects steps from every input source whose origin is an element reference.
            List<(IDictionary<string, object> Action, string ElementId)> pending = new List<(IDictionary<string, object>, string)>();

            foreach (IDictionary<string, object> source in sources.OfType<IDictionary<string, object>>())
            {
                if (!(source.TryGetValue("actions", out object rawActions) && rawActions is System.Collections.IEnumerable steps))
                    continue;

                foreach (IDictionary<string, object> step in steps.OfType<IDictionary<string, object>>())
                {
                    if (step.TryGetValue("origin", out object origin)
                        && origin is IDictionary<string, object> element
                        && element.TryGetValue(ElementKey, out object id)
                        && id is string elementId)
                    {
                        pending.Add((step, elementId));
                    }
                }
            }

            // With no element origins, the Actions command is left to the plain path.
            if (pending.Count == 0)
                return false;

            // Resolve every origin BEFORE changing any of them: one unreachable element must not leave the plan half rewritten.
            List<(IDictionary<string, object> Action, int X, int Y)> centers = new List<(IDictionary<string, object>, int, int)>();

            foreach ((IDictionary<string, object> action, string elementId) in pending)
            {
                (int X, int Y)? center = Center(execute, elementId, requireHit: false);

                // A single unresolved origin returns here, before any step has been changed.
                if (!center.HasValue)
                    return false;

                centers.Add((action, center.Value.X, center.Value.Y));
            }

            foreach ((IDictionary<string, object> action, int centerX, int centerY) in centers)
            {
                // The step's own x and y become offsets from the element center, and a missing or
                // null value counts as 0. Example: center (200, 150) with x 5 and y -3 gives
                // viewport (205, 147).
                int offsetX = action.TryGetValue("x", out object x) && x != null
                    ? Convert.ToInt32(x, CultureInfo.InvariantCulture) : 0;
                int offsetY = action.TryGetValue("y", out object y) && y != null
                    ? Convert.ToInt32(y, CultureInfo.InvariantCulture) : 0;

                // The steps are the caller's own dictionaries, so the command itself is rewritten
                // here.
                action["origin"] = "viewport";
                action["x"] = centerX + offsetX;
                action["y"] = centerY + offsetY;
            }

            return true;
        }

        /// <summary>
        /// A single left-button click at a viewport point: a zero-duration move, then press and
        /// release of button 0 on a mouse pointer source.
        /// </summary>
        private static Dictionary<string, object> PointerActions(int x, int y)
        {
            List<object> source = new List<object>
            {
                new Dictionary<string, object> { ["type"] = "pointerMove", ["duration"] = 0, ["x"] = x, ["y"] = y, ["origin"] = "viewport" },
                new Dictionary<string, object> { ["type"] = "pointerDown", ["button"] = 0 },
                new Dictionary<string, object> { ["type"] = "pointerUp", ["button"] = 0 }
            };

            return new Dictionary<string, object>
            {
                ["actions"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "pointer",
                        ["id"] = "mouse",
                        ["parameters"] = new Dictionary<string, object> { ["pointerType"] = "mouse" },
                        ["actions"] = source
                    }
                }
            };
        }

        /// <summary>
        /// Modifier keys toggle: the first occurrence presses and holds, the next releases.
        /// Keys.Null releases everything held, and whatever remains held at the end is released in
        /// reverse order. Example: Shift, "a", Shift gives Shift down, a down, a up, Shift up.
        /// </summary>
        private static Dictionary<string, object> KeyActions(string text)
        {
            string[] modifiers = { Keys.Shift, Keys.Control, Keys.Alt, Keys.Meta };
            List<object> steps = new List<object>();
            List<string> pressed = new List<string>();

            void Down(string key) => steps.Add(new Dictionary<string, object> { ["type"] = "keyDown", ["value"] = key });
            void Up(string key) => steps.Add(new Dictionary<string, object> { ["type"] = "keyUp", ["value"] = key });

            void ReleaseAll()
            {
                foreach (string key in pressed.Reverse<string>())
                    Up(key);

                pressed.Clear();
            }

            // Runes keep surrogate pairs together as one key value.
            foreach (Rune rune in text.EnumerateRunes())
            {
                string key = rune.ToString();

                if (key == Keys.Null)
                    ReleaseAll();
                else if (modifiers.Contains(key))
                {
                    if (pressed.Remove(key))
                        Up(key);
                    else
                    {
                        Down(key);
                        pressed.Add(key);
                    }
                }
                else
                {
                    Down(key);
                    Up(key);
                }
            }

            ReleaseAll();

            return new Dictionary<string, object>
            {
                ["actions"] = new List<object>
                {
                    new Dictionary<string, object> { ["type"] = "key", ["id"] = "keyboard", ["actions"] = steps }
                }
            };
        }

        /// <summary>Runs a planned command; on a stale element, detects replaced DOM members and retries once.</summary>
        internal Response Run(string command, Dictionary<string, object> parameters,
            Func<string, Dictionary<string, object>, Response> execute,
            Func<string, Dictionary<string, object>, Response> baseExecute)
        {
            // While a base call is in progress on this async flow, nested commands skip planning
            // and scoping.
            if (this.delegated.Value)
                return baseExecute(command, parameters);

            (string command, Dictionary<string, object> args) planned = Plan(command, parameters, execute);

            try
            {
                return Invoke(planned.command, planned.args, baseExecute);
            }
            catch (StaleElementReferenceException)
            {
                // The retry happens only when detection newly enables the scope; otherwise the
                // original stale error is rethrown.
                if (!TryEnable(planned.command, planned.args))
                    throw;

                (string command, Dictionary<string, object> args) replanned = Plan(command, parameters, execute);

                // Replans from the caller's original command and parameters, now with the scope
                // enabled.
                return Invoke(replanned.command, replanned.args, baseExecute);
            }
        }

        /// <summary>Async twin of <see cref="Run"/> for clients whose execute path is awaited.</summary>
        internal async System.Threading.Tasks.Task<Response> RunAsync(string command, Dictionary<string, object> parameters,
            Func<string, Dictionary<string, object>, Response> execute,
            Func<string, Dictionary<string, object>, System.Threading.Tasks.Task<Response>> baseExecuteAsync)
        {
            // Same pass-through for nested commands as the synchronous path.
            if (this.delegated.Value)
                return await baseExecuteAsync(command, parameters).ConfigureAwait(false);

            (string command, Dictionary<string, object> args) planned = Plan(command, parameters, execute);

            try
            {
                return await InvokeAsync(planned.command, planned.args, baseExecuteAsync).ConfigureAwait(false);
            }
            catch (StaleElementReferenceException)
            {
                if (!TryEnable(planned.command, planned.args))
                    throw;

                (string command, Dictionary<string, object> args) replanned = Plan(command, parameters, execute);

                return await InvokeAsync(replanned.command, replanned.args, baseExecuteAsync).ConfigureAwait(false);
            }
        }

        private Response Invoke(string command, Dictionary<string, object> args,
            Func<string, Dictionary<string, object>, Response> baseExecute)
        {
            // The scope stays open across the base call, so the swap is in place while the driver
            // acts, and End runs after the call returns or throws.
            using (Begin(command, args))
            {
                // Reset in finally, so later commands on this flow are planned again.
                this.delegated.Value = true;

                try
                {
                    return baseExecute(command, args);
                }
                finally
                {
                    this.delegated.Value = false;
                }
            }
        }

        private async System.Threading.Tasks.Task<Response> InvokeAsync(string command, Dictionary<string, object> args,
            Func<string, Dictionary<string, object>, System.Threading.Tasks.Task<Response>> baseExecuteAsync)
        {
            using (Begin(command, args))
            {
                this.delegated.Value = true;

                try
                {
                    return await baseExecuteAsync(command, args).ConfigureAwait(false);
                }
                finally
                {
                    this.delegated.Value = false;
                }
            }
        }

        internal IDisposable Begin(string command, Dictionary<string, object> parameters)
        {
            // Disabled scopes and commands that touch no element get a shared no-op scope and
            // leave depth alone.
            if (!Enabled || !NeedsNativeDom(command, parameters))
                return NoopScope.Instance;

            lock (this.sync)
            {
                this.depth++;

                if (this.depth == 1)
                {
                    try
                    {
                        string result = this.runScript(SwapScript)?.ToString();
                        // 'already' also counts as swapped: a global left by an earlier swap is
                        // still in the page and End must remove it.
                        this.swapped = result != null && (result.StartsWith("swapped", StringComparison.Ordinal) || result == "already");

                        // Nothing on the page differs from the iframe's prototypes, so further
                        // swaps stop; swapped stays true, so End still removes the iframe and the
                        // global.
                        if (result == "swapped 0")
                            Enabled = false;
                    }
                    catch (Exception ex)
                    {
                        this.swapped = false;
                        this.log($"Could not restore native DOM members before '{command}': "
                            + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
                    }
                }
            }

            // Returned even when the swap failed, so End's decrement keeps depth balanced.
            return new ActiveScope(this);
        }

        private void End()
        {
            lock (this.sync)
            {
                this.depth--;

                // Only the outermost scope, after a successful swap, restores the page.
                if (this.depth != 0 || !this.swapped)
                    return;

                // Cleared before the script runs, so a failed restore is not attempted again at
                // the next close.
                this.swapped = false;

                try
                {
                    string restored = this.runScript(RestoreScript)?.ToString();

                    if (restored != null && restored.StartsWith("error", StringComparison.Ordinal))
                        this.log("Restoring the page's DOM members reported: " + restored);
                }
                catch (Exception ex)
                {
                    this.log("Could not restore the page's DOM members: "
                        + ex.GetType().Name + ": " + ex.Message.Split('\n')[0]);
                }
            }
        }

        /// <summary>
        /// True for commands in ElementCommands, and for Actions and script commands whose args or
        /// actions carry an element reference.
        /// </summary>
        private static bool NeedsNativeDom(string command, Dictionary<string, object> parameters)
        {
            if (ElementCommands.Contains(command))
                return true;

            if ((command == DriverCommand.Actions || command == DriverCommand.ExecuteScript || command == DriverCommand.ExecuteAsyncScript)
                && parameters != null)
            {
                return ContainsElement(parameters);
            }

            return false;
        }

        private static bool ContainsElement(Dictionary<string, object> parameters)
        {
            foreach (string key in new[] { "args", "actions" })
            {
                if (parameters.TryGetValue(key, out object value) && ContainsElementReference(value, 0))
                    return true;
            }

            return false;
        }

        private static bool ContainsElementReference(object value, int level)
        {
            // Past nesting level 8 the search gives up and reports no reference.
            if (level > 8 || value == null)
                return false;

            if (value is IDictionary<string, object> map)
            {
                // A map key starting with "element-" or "shadow-", or equal to "ELEMENT", counts
                // as a reference.
                return map.Any(kv => kv.Key.StartsWith("element-", StringComparison.Ordinal)
                    || kv.Key == "ELEMENT"
                    || kv.Key.StartsWith("shadow-", StringComparison.Ordinal)
                    || ContainsElementReference(kv.Value, level + 1));
            }

            // Strings are excluded because they are also sequences of characters.
            return value is System.Collections.IEnumerable items && !(value is string)
                && items.Cast<object>().Any(item => ContainsElementReference(item, level + 1));
        }

        /// <summary>
        /// Commands that address an element or search the DOM; while enabled, each of them gets the
        /// swap.
        /// </summary>
        private static readonly HashSet<string> ElementCommands = new HashSet<string>
        {
            DriverCommand.FindElement, DriverCommand.FindElements,
            DriverCommand.FindChildElement, DriverCommand.FindChildElements,
            DriverCommand.FindShadowChildElement, DriverCommand.FindShadowChildElements,
            DriverCommand.GetActiveElement,
            DriverCommand.ClearElement, DriverCommand.ClickElement, DriverCommand.SendKeysToElement,
            DriverCommand.GetElementText, DriverCommand.GetElementTagName,
            DriverCommand.IsElementSelected, DriverCommand.IsElementEnabled, DriverCommand.IsElementDisplayed,
            DriverCommand.GetElementRect, DriverCommand.GetElementAttribute, DriverCommand.GetElementProperty,
            DriverCommand.GetElementValueOfCssProperty, DriverCommand.GetComputedAccessibleLabel,
            DriverCommand.GetComputedAccessibleRole,
            DriverCommand.GetElementShadowRoot, DriverCommand.ElementEquals, DriverCommand.ElementScreenshot
        };

        /// <summary>
        /// A shared disposable that does nothing, so callers of Begin can use a using block either
        /// way.
        /// </summary>
        private sealed class NoopScope : IDisposable
        {
            public static readonly NoopScope Instance = new NoopScope();
            public void Dispose() { }
        }

        /// <summary>
        /// Disposing closes one depth level through End.
        /// </summary>
        private sealed class ActiveScope : IDisposable
        {
            private NativeDomScope owner;

            public ActiveScope(NativeDomScope owner) { this.owner = owner; }

            public void Dispose() => this.owner.End();
        }
    }

    /// <summary>ChromeDriver subclass that unwraps/restores page-replaced native DOM members around element commands.</summary>
    public sealed class NativeDomAwareChromeDriver : ChromeDriver, INativeDomAwareDriver
    {
        public NativeDomAwareChromeDriver(ChromeDriverService service, ChromeOptions options, Action<string> log)
            : base(service, options)
        {
            // The scope's own scripts go through this driver's ExecuteScript, and so through the
            // overridden Execute.
            this.NativeDom = new NativeDomScope(script => ((IJavaScriptExecutor)this).ExecuteScript(script), log);
        }

        public NativeDomScope NativeDom { get; }

        // Every command goes through the scope, which plans and swaps around element commands; the
        // base constructor starts the session before the scope exists.
        protected override Response Execute(string driverCommandToExecute, Dictionary<string, object> parameters) =>
            NativeDom == null ? base.Execute(driverCommandToExecute, parameters) : NativeDom.Run(driverCommandToExecute, parameters, Execute, base.Execute);

        /// <summary>
        /// Planning helper scripts use the synchronous Execute; only the final call is awaited
        /// through base.ExecuteAsync.
        /// </summary>
        protected override System.Threading.Tasks.Task<Response> ExecuteAsync(string driverCommandToExecute, Dictionary<string, object> parameters) =>
            NativeDom == null ? base.ExecuteAsync(driverCommandToExecute, parameters) : NativeDom.RunAsync(driverCommandToExecute, parameters, Execute, base.ExecuteAsync);
    }

    /// <summary>EdgeDriver subclass that unwraps/restores page-replaced native DOM members around element commands.</summary>
    public sealed class NativeDomAwareEdgeDriver : EdgeDriver, INativeDomAwareDriver
    {
        public NativeDomAwareEdgeDriver(EdgeDriverService service, EdgeOptions options, Action<string> log)
            : base(service, options)
        {
            // Same wiring as the Chrome subclass: scope scripts run through this driver's own
            // ExecuteScript.
            this.NativeDom = new NativeDomScope(script => ((IJavaScriptExecutor)this).ExecuteScript(script), log);
        }

        public NativeDomScope NativeDom { get; }

        // Every command goes through the scope, which plans and swaps around element commands; the
        // base constructor starts the session before the scope exists.
        protected override Response Execute(string driverCommandToExecute, Dictionary<string, object> parameters) =>
            NativeDom == null ? base.Execute(driverCommandToExecute, parameters) : NativeDom.Run(driverCommandToExecute, parameters, Execute, base.Execute);

        /// <summary>
        /// Planning helper scripts use the synchronous Execute; only the final call is awaited
        /// through base.ExecuteAsync.
        /// </summary>
        protected override System.Threading.Tasks.Task<Response> ExecuteAsync(string driverCommandToExecute, Dictionary<string, object> parameters) =>
            NativeDom == null ? base.ExecuteAsync(driverCommandToExecute, parameters) : NativeDom.RunAsync(driverCommandToExecute, parameters, Execute, base.ExecuteAsync);
    }
}
