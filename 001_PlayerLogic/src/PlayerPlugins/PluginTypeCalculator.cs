using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.PlayerPlugins;

namespace PlayerLogic.PlayerPlugins
{
    /// <summary>
    /// Command instructions are played by the command plugin. A web instruction names its plugin;
    /// without one, a Win32 tool means the SAP plugin and anything else the web plugin.
    /// </summary>
    public class PluginTypeCalculator : IPluginTypeCalculator
    {
        public PlayableScriptPluginType Calculate(PlayableScriptBaseInstruction instruction)
        {
            if (instruction is PlayableScriptCommandInstruction)
            {
                return PlayableScriptPluginType.Command;
            }

            if (instruction is PlayableScriptWebInstruction webInstruction)
            {
                if (webInstruction.PluginType.HasValue)
                {
                    return webInstruction.PluginType.Value;
                }

                if (webInstruction.ToolType == ToolType.Win32)
                {
                    return PlayableScriptPluginType.Sap;
                }
            }

            return PlayableScriptPluginType.Web;
        }
    }
}
