/*
 * Stores the player settings provider passed to its constructor, together with a dictionary from
 * integers to integers that starts out empty.
 */
using System.Collections.Generic;
using NLog;
using Cyvovel.Infra.Interfaces;

namespace PlayerLogic.WebPlayer.Selenium
{
    public class ProtectionModeChangerForIeSelenium
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        readonly IPlayerSettingsProvider playerSettingsProvider;
        readonly Dictionary<int, int> prevSettingDictionary = new Dictionary<int, int>();

        public ProtectionModeChangerForIeSelenium(IPlayerSettingsProvider playerSettingsProvider)
        {
            this.playerSettingsProvider = playerSettingsProvider;
        }
    }
}
