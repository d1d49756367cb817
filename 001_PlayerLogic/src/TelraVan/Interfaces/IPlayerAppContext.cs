/*
 * Declares one method that returns a PlayerAppContext instance.
 */
namespace TelraVan.Interfaces;

public interface IPlayerAppContext
{
    PlayerAppContext GetInstance();
}
