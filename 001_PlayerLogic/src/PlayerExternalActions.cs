using PlayerLogic.Interfaces;
using System.Collections.Concurrent;

namespace PlayerLogic;

/// <summary>
/// Holds the play runner for external actions and exposes no members of its own.
/// </summary>
public class PlayerExternalActions : IPlayerExternalActions
{
    private readonly IPlayRunner playRunner;

    public PlayerExternalActions(IPlayRunner playRunner)
    {
        this.playRunner = playRunner;
    }
}
