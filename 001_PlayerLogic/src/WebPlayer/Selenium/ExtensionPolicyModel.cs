#nullable enable

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Cyvovel.Infra.Log;

namespace PlayerLogic.WebPlayer.Selenium
{
    /// <summary>
    /// Policy logic for Chrome's ExtensionSettings: the values the browser reads, parsed defensively.
    /// No Selenium dependency.
    /// </summary>
    public static class ExtensionSettingsPolicy
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>The policy entry key that applies to every extension lacking its own entry.</summary>
        public const string WildcardKey = "*";

        /// <summary>The installation_mode values of an ExtensionSettings entry.</summary>
        public const string InstallationModeBlocked = "blocked";
        public const string InstallationModeForceInstalled = "force_installed";
        public const string InstallationModeAllowed = "allowed";

        /// <summary>
        /// Property names are matched exactly and case-sensitively by JObject lookup, so a
        /// misspelled key in the policy reads as absent.
        /// </summary>
        private const string InstallationModeProperty = "installation_mode";
        private const string BlockedInstallMessageProperty = "blocked_install_message";

        /// <summary>Parse one ExtensionSettings entry — per-extension or wildcard — or null when there is no readable object.</summary>
        public static JObject ParseEntry(string entryJson)
        {
            // Blank, whitespace-only or malformed JSON all come back as null rather than throwing.
            return ParseObject(entryJson, "ExtensionSettings entry");
        }

        /// <summary>
        /// Parse a whole ExtensionSettings document and pull out one entry. The document is {entryKey: {…}, "*": {…}}.
        /// Null when there is no document or no such entry.
        /// </summary>
        public static JObject ParseEntryFromDocument(string documentJson, string entryKey)
        {
            JObject document = ParseObject(documentJson, "ExtensionSettings document");

            if (document == null)
                return null;

            // The "as" cast yields null both when the key is missing and when its value is not an
            // object, such as a string or an array.
            return document[entryKey] as JObject;
        }

        /// <summary>The entry's installation_mode value as the browser would read it, or "" when it has none.</summary>
        public static string GetInstallationMode(JObject entry)
        {
            // Any JSON token is stringified, so a non-string mode such as a number is compared by
            // its text form.
            return entry?[InstallationModeProperty]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// True when the entry carries exactly this installation_mode. An entry without installation_mode carries no
        /// mandate at all and is logged as a warning; when it declares blocked_install_message the warning adds that
        /// Chrome does not block on that alone, so the policy is likely misspelled.
        /// </summary>
        public static bool HasInstallationMode(JObject entry, string expectedMode, string entryKey)
        {
            if (entry == null)
                return false;

            string actualMode = GetInstallationMode(entry);

            // A missing mode is treated as "no mandate", never as a match, whatever expectedMode
            // is.
            if (string.IsNullOrEmpty(actualMode))
            {
                // Only the presence of blocked_install_message is checked, not its value.
                bool looksLikeBlock = entry.ContainsKey(BlockedInstallMessageProperty);
                string hint = looksLikeBlock
                    ? $" It declares '{BlockedInstallMessageProperty}', which suggests the admin intended a block — Chrome does NOT block on that alone, so the policy is likely misspelled."
                    : string.Empty;

                Logger.Warn(LogCyvovelContext.CyvovelLog,
                    $"ExtensionSettings entry '{entryKey}' has no '{InstallationModeProperty}' property.{hint} " +
                    $"Entry: {entry.ToString(Formatting.None)}");

                return false;
            }

            // Ordinal, case-sensitive comparison, so "Blocked" does not match
            // InstallationModeBlocked.
            return actualMode == expectedMode;
        }

        private static JObject ParseObject(string json, string what)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                // JObject.Parse throws JsonReaderException, a JsonException, both on bad syntax
                // and when the root is an array or a primitive.
                return JObject.Parse(json);
            }
            catch (JsonException ex)
            {
                Logger.Warn(ex, LogCyvovelContext.CyvovelLog, $"Failed to parse {what} from policy.");
                return null;
            }
        }
    }

    /// <summary>Pure version comparison for managed-storage policy values, with no Selenium dependency.</summary>
    public static class ExtensionVersionPolicy
    {
        /// <summary>The minimum extension version the player expects.</summary>
        public const string MinimumSupportedExtensionVersion = "26.7.0";

        /// <summary>
        /// Unknown, blank or unparsable versions count as not outdated, so the check only warns on
        /// a version that is readable and lower.
        /// </summary>
        public static bool IsOutdated(string installedVersion)
        {
            if (string.IsNullOrWhiteSpace(installedVersion))
                return false;

            // Version.TryParse needs two to four numeric parts: "26.6.9" parses and is outdated,
            // while "26" or "26.7.0-beta" fail and return false.
            if (!Version.TryParse(installedVersion.Trim(), out Version installed) ||
                !Version.TryParse(MinimumSupportedExtensionVersion, out Version minimum))
            {
                return false;
            }

            // Missing parts compare as lower, so "26.7" is less than "26.7.0" and is reported
            // outdated.
            return installed < minimum;
        }
    }
}
