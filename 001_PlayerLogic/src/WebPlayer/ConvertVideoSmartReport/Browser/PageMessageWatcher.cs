using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Playwright;
using NLog;
using PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models;

namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Browser
{
    /// <summary>
    /// A message the page showed for a moment - "Standard Order 12090 has been saved.", a
    /// validation warning, a lost connection - and which is gone seconds later. Those vanish with
    /// the element that displayed them, so a command that must happen right after one of them
    /// cannot wait for it on the page. This is the record the watcher keeps of it.
    /// </summary>
    public class PageMessage
    {
        /// <summary>
        /// "msg1", "msg2"... In the order they appeared, which is what tells two messages with the
        /// same wording apart (two sales orders saved in a row say the same thing).
        /// </summary>
        public string Id { get; init; } = string.Empty;

        public string Text { get; init; } = string.Empty;
        public string TagName { get; init; } = string.Empty;

        /// <summary>
        /// Absolute candidates, stable first: an element id, then the role/class the framework
        /// marks such elements up with (SAPUI5's sapMMessageToast, SAP GUI's sbar_msg-txt,
        /// aria-live).
        /// </summary>
        public string[] XPaths { get; set; } = Array.Empty<string>();

        public string FrameUrl { get; init; } = string.Empty;
        public DateTime SeenAt { get; init; }

        /// <summary>
        /// The last command run before the message appeared.
        /// </summary>
        public string AfterCommand { get; init; } = string.Empty;
    }

    /// <summary>
    /// Catches the page's transient messages while the test runs.
    ///
    /// A page's toast runs on its own clock: it appears, the action returns, and the toast is
    /// gone. A mutation observer installed in every frame records the text the moment it is
    /// written and keeps it for the rest of the run.
    ///
    /// DescribeForAi labels every message with a stable id and how long ago it was seen, so
    /// the model can refer to it afterwards ("this step requires msg2").
    /// </summary>
    public class PageMessageWatcher
    {
        /// <summary>
        /// A message longer than MaxMessageLength is dropped, not truncated; past MaxMessages the
        /// oldest one is removed.
        /// </summary>
        private const int MaxMessages = 30;
        private const int MaxMessageLength = 300;

        /// <summary>
        /// Most recent messages offered to the AI.
        /// </summary>
        private const int MaxMessagesForAi = 10;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Messages older than this are not offered to the AI.
        /// </summary>
        private static readonly TimeSpan MessageAgeForAi = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Installed once per window: the flag is keyed by binding name, so running it again in the
        /// same frame, through the init script and the direct evaluation, adds no second observer.
        /// </summary>
        private const string ObserverScript = @"(bindingName) => {
  const flag = '__pnyMsgWatch_' + bindingName;
  if (window[flag]) return;
  window[flag] = true;

  // `announce`: an ARIA live region. Screen readers read it whether or not it is drawn,
  // and SAP Fiori puts its confirmations (""Standard Order 12090 has been saved."") in an
  // invisible role=""alert"" region, so these are kept even when not visible.
  const KNOWN = [
    { css: '[id$=""sbar_msg-txt""]' },                 // SAP GUI for HTML status bar text
    { css: '[role=""alert""]', role: 'alert', announce: true },
    { css: '[role=""status""]', role: 'status', announce: true },
    { css: '[aria-live=""assertive""]', announce: true },
    { css: '[aria-live=""polite""]', announce: true },
    { css: '.sapMMessageToast', cls: 'sapMMessageToast' },
    { css: '.sapMMsgStrip', cls: 'sapMMsgStrip' },
    { css: '.sapMMsgStripMessage', cls: 'sapMMsgStripMessage' },
    { css: '.lsMessageBar', cls: 'lsMessageBar' },
    { css: '.urMsgBarTxt', cls: 'urMsgBarTxt' },
    { css: '[class*=""toast"" i]' },
    { css: '[class*=""snackbar"" i]' },
    { css: '[class*=""statusbar"" i]' },
    { css: '[class*=""status-bar"" i]' },
    { css: '[class*=""message-bar"" i]' }
  ];
  const ALL = KNOWN.map(k => k.css).join(',');
  const ANNOUNCE = KNOWN.filter(k => k.announce).map(k => k.css).join(',');

  // Text inside a control is its label (""Create"", ""Edit"", ""1"" on a message button), not a message.
  const CONTROLS = 'button,a,input,select,textarea,label,[role=""button""],[role=""link""],[role=""option""],' +
    '[role=""listitem""],[role=""tab""],[role=""menuitem""],[role=""combobox""],[role=""textbox""],[role=""gridcell""],' +
    '[role=""columnheader""],[role=""row""],[role=""treeitem""],[role=""heading""]';

  const seen = new WeakMap();

  const visible = el => !!(el.offsetWidth || el.offsetHeight || el.getClientRects().length) &&
    getComputedStyle(el).visibility !== 'hidden';
  const candidate = el => !el.closest('[aria-hidden=""true""]') && (el.matches(ANNOUNCE) || visible(el));

  // Generated ids (__toast0, ids with long digit runs) change between sessions.
  const stableId = id => id && !/^__|\d{4,}|[0-9a-f]{8}-/i.test(id);

  const q = s => s.includes(""'"") ? '""' + s + '""' : ""'"" + s + ""'"";
  // [normalize-space()]: the element of that kind that has text. Pages keep several empty
  // live regions (three `alert`s in an SAP object page); only the one with the message has text.
  const withText = ""[normalize-space()]"";
  const classOf = (el, cls) => ""//"" + el.tagName.toLowerCase() +
    ""[contains(concat(' ', normalize-space(@class), ' '), ' "" + cls + "" ')]"" + withText;

  const xpathsOf = el => {
    const out = [];
    if (stableId(el.id)) out.push('//*[@id=' + q(el.id) + ']');
    for (const k of KNOWN) {
      if (!el.matches(k.css)) continue;
      if (k.role) out.push(""//*[@role='"" + k.role + ""']"" + withText);
      if (k.cls) out.push(classOf(el, k.cls));
    }
    const live = el.getAttribute('aria-live');
    if (live) out.push(""//*[@aria-live='"" + live + ""']"" + withText);
    for (const c of (el.className && el.className.split ? el.className.split(/\s+/) : [])) {
      if (/toast|snackbar|statusbar|status-bar|message-bar/i.test(c)) out.push(classOf(el, c));
    }
    return [...new Set(out)].slice(0, 4);
  };

  const scan = () => {
    for (const el of document.querySelectorAll(ALL)) {
      if (!candidate(el) || el.closest(CONTROLS)) continue;
      // An outer live region and the toast inside it: report the innermost element.
      if ([...el.querySelectorAll(ALL)].some(inner => candidate(inner) && !inner.closest(CONTROLS) &&
        (inner.textContent || '').trim())) continue;
      const text = (el.innerText || el.textContent || '').trim();
      if (!text) { seen.delete(el); continue; }
      if (seen.get(el) === text) continue;
      seen.set(el, text);
      const xpaths = xpathsOf(el);
      if (!xpaths.length) continue;
      try {
        window[bindingName](JSON.stringify({ text, tagName: el.tagName, xpaths }));
      } catch (e) { /* binding not ready */ }
    }
  };

  let pending = false;
  const schedule = () => {
    if (pending) return;
    pending = true;
    setTimeout(() => { pending = false; scan(); }, 50);
  };

  const start = () => {
    new MutationObserver(schedule).observe(document.documentElement,
      { childList: true, subtree: true, characterData: true, attributes: true,
        attributeFilter: ['class', 'style', 'hidden', 'aria-hidden'] });
    scan();
  };

  if (document.documentElement) start();
  else document.addEventListener('DOMContentLoaded', start);
}";

        /// <summary>
        /// The JSON shape the observer script sends through the binding.
        /// </summary>
        private sealed class MessageReport
        {
            [JsonPropertyName("text")] public string Text { get; set; }
            [JsonPropertyName("tagName")] public string TagName { get; set; }
            [JsonPropertyName("xpaths")] public string[] XPaths { get; set; }
        }

        /// <summary>
        /// OnMessage is called from Playwright's binding callbacks while other threads read
        /// Messages and Find, so every access to _messages goes through this lock.
        /// </summary>
        private readonly object _gate = new object();
        private readonly List<PageMessage> _messages = new List<PageMessage>();
        private readonly Func<string> _lastCommand;
        /// <summary>
        /// Ids are never reused, even after old messages are removed, so "msg3" always names the
        /// same message.
        /// </summary>
        private int _nextId = 1;

        public PageMessageWatcher(Func<string> lastCommand)
        {
            _lastCommand = lastCommand;
        }

        /// <summary>
        /// Installs the observer in the context and its open frames. A watcher that could not be
        /// installed is still returned; it simply never records a message.
        /// </summary>
        public static async Task<PageMessageWatcher> StartAsync(IBrowserContext context, Func<string> lastCommand)
        {
            var watcher = new PageMessageWatcher(lastCommand);
            // A new name for each watcher, so the binding and the in-page flag do not collide with
            // another watcher on the same context.
            string bindingName = $"__pnyPageMessage_{Guid.NewGuid():N}";
            string script = $"({ObserverScript})('{bindingName}');";
            try
            {
                // Both the binding and the init script must be registered before any frame runs
                // the script, or its calls would find no binding and be dropped.
                await context.ExposeBindingAsync(bindingName, (BindingSource source, string json) => watcher.OnMessage(source, json));
                await context.AddInitScriptAsync(script);
                // The init script only covers documents loaded later; pages and frames already
                // open need the script run directly.
                foreach (IFrame frame in context.Pages.SelectMany(p => p.Frames))
                {
                    try
                    {
                        await frame.EvaluateAsync(script);
                    }
                    catch (PlaywrightException ex)
                    {
                        logger.Debug($"Page message watcher not installed in frame '{frame.Url}': {ex.Message}");
                    }
                }
                logger.Info("Page message watcher started");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to start the page message watcher; transient messages will not be recorded");
            }
            return watcher;
        }

        public IReadOnlyList<PageMessage> Messages
        {
            // Returns a copy, so callers can enumerate it while new messages arrive.
            get { lock (_gate) { return _messages.ToArray(); } }
        }

        public PageMessage Find(string id)
        {
            string key = (id ?? string.Empty).Trim();
            // Matches the id after trimming, ignoring case. Returns null for an unknown or empty
            // id.
            lock (_gate) { return _messages.LastOrDefault(m => string.Equals(m.Id, key, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// What the page was recently observed displaying, for the AI. Without it the model has no
        /// way to know a message was on the page at all.
        /// </summary>
        public string DescribeForAi()
        {
            // Compared with local DateTime.Now, the same clock as SeenAt.
            DateTime since = DateTime.Now - MessageAgeForAi;
            // Filters by age first, then keeps the newest ten; e.g. 14 messages within ten minutes
            // give msg5 to msg14.
            List<PageMessage> recent = Messages.Where(m => m.SeenAt >= since).TakeLast(MaxMessagesForAi).ToList();
            if (recent.Count == 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            foreach (PageMessage message in recent)
            {
                // Clamped at zero in case the clock has moved back since the message was seen.
                int secondsAgo = (int)Math.Max(0, (DateTime.Now - message.SeenAt).TotalSeconds);
                sb.Append("- ").Append(message.Id).Append(": \"").Append(message.Text).Append('"')
                  .Append(" (").Append(secondsAgo).Append(" s ago");
                if (!string.IsNullOrEmpty(message.AfterCommand))
                {
                    sb.Append(", right after: ").Append(message.AfterCommand);
                }
                sb.AppendLine(")");
            }
            return sb.ToString();
        }

        public void OnMessage(BindingSource source, string json)
        {
            MessageReport report;
            try
            {
                // Invalid JSON is logged and dropped; a "null" payload gives a null report,
                // rejected below.
                report = JsonSerializer.Deserialize<MessageReport>(json);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Ignoring an unreadable page message report");
                return;
            }
            // Collapses every run of whitespace to one space, so text split across lines compares
            // equal to the same text on one line.
            string text = Normalize(report?.Text);
            if (report == null || string.IsNullOrEmpty(text) || text.Length > MaxMessageLength)
            {
                return;
            }
            lock (_gate)
            {
                // The same text again within seconds is the same event.
                PageMessage previous = _messages.Count > 0 ? _messages[_messages.Count - 1] : null;
                // Only the latest message is compared: the same text reported again within 5 s by
                // another element or frame only adds its XPaths to that message.
                if (previous != null && previous.Text == text && DateTime.Now - previous.SeenAt < TimeSpan.FromSeconds(5))
                {
                    previous.XPaths = previous.XPaths.Concat(report.XPaths ?? Array.Empty<string>()).Distinct().ToArray();
                    return;
                }
                var message = new PageMessage
                {
                    Id = $"msg{_nextId++}",
                    Text = text,
                    TagName = report.TagName ?? string.Empty,
                    XPaths = report.XPaths ?? Array.Empty<string>(),
                    FrameUrl = source?.Frame?.Url ?? string.Empty,
                    SeenAt = DateTime.Now,
                    AfterCommand = SafeLastCommand()
                };
                _messages.Add(message);
                if (_messages.Count > MaxMessages)
                {
                    // Only one message is added per call, so removing one keeps the list at
                    // MaxMessages.
                    _messages.RemoveAt(0);
                }
                logger.Info($"Page message {message.Id} recorded: '{message.Text}' (after: {message.AfterCommand}; selectors: {string.Join(" | ", message.XPaths)})");
            }
        }

        /// <summary>
        /// The message's XPaths as selector results.
        /// </summary>
        public static SelectorResult[] SelectorsOf(PageMessage message)
        {
            // Every XPath is reported as matching one element with Source and Target agreeing,
            // without querying the page.
            return message.XPaths.Select(x => new SelectorResult
            {
                Selector = x,
                Type = SelectorType.XPath,
                Strategy = "page-message",
                Target = TargetType.Source,
                ElementCount = 1,
                ElementMatch = true
            }).ToArray();
        }

        private string SafeLastCommand()
        {
            // The callback is user supplied; an exception here must not abort recording the
            // message.
            try { return _lastCommand() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string Normalize(string text)
        {
            // Splitting on a null separator array splits on every whitespace character.
            return string.Join(' ', (text ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
