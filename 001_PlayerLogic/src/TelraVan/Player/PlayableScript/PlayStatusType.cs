/*
 * Play statuses; Failed and Failure are two distinct members.
 */
namespace TelraVan.Player.PlayableScript;

public enum PlayStatusType
{
    Active,
    Success,
    Failed,
    Failure,
    Deleted
}
