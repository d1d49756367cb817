/*
 * Tab lookup strategies, Title or Index, paired with an instruction's FindTabParameter.
 */
namespace TelraVan.Player.PlayableScript;

public enum FindTabStrategyType
{
    Title,
    Index
}
