// Stand-in for the user's account (sign-in and plan) service, which tells the player whether the
// signed-in user has full AI access. That service is not rebuilt: this stand-in answers that the
// user has no full access. Only a test's own call may grant it.
using TelraVan.Interfaces;

namespace UserAccount;

public class UserAiAccessLevelStandIn : IUserAiAccessLevel
{
    public bool HasFullAccess { get; private set; }

    /// <summary>For tests only: the user of this run has full AI access.</summary>
    public void GrantFullAccessForTest() => HasFullAccess = true;

    /// <summary>For tests only: the access a test granted ends with it.</summary>
    public void EndFullAccessForTest() => HasFullAccess = false;
}
