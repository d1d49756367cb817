namespace TelraVan.Player;

/// <summary>
/// How one instruction is run: screenshots, element highlighting, AI fallback and whether an
/// agent started the run. A new configuration has everything off.
/// </summary>
public class InstructionConfiguration
{
    public bool ShouldTakeScreenshots { get; set; }
    public bool ShouldHighlightElement { get; set; }
    public bool UseAiFallback { get; set; }
    public bool IsRunFromAgent { get; set; }
}
