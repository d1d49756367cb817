/*
 * Reports two automation switches. IsEnabled is true whenever a file named AutomationSettings.txt
 * exists on the current user's desktop, and the file is checked on each read. IsInControlledMode
 * asks the feature flag service, which is resolved from the IoC container when the static field
 * initializes.
 */
using System;
using System.IO;
using TelraVan.Player.FeatureFlags;
using Cyvovel.Infra.IoC;

namespace PlayerLogic.WebPlayer
{
    public static class AutomationMode
    {
        public const int AutCdpPort = 9222;

        public static bool IsEnabled => File.Exists(SettingsFilePath);
        public static string SettingsFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AutomationSettings.txt");
            }
        }

        /// <summary>
        /// True when the automation mode feature flag is enabled.
        /// </summary>
        public static bool IsInControlledMode
            => _featureFlagService.IsEnabled(Feature.AutomationMode);

        private static readonly IFeatureFlagService _featureFlagService = IocContainer.Resolve<IFeatureFlagService>();
    }
}
