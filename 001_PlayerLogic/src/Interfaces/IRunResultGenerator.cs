/*
 * Builds a script run result from the data gathered before saving.
 */
using TelraVan.Player.ScriptRunResult;

namespace PlayerLogic.Interfaces;

public interface IRunResultGenerator
{
    ScriptRunResult Generate(PreSaveData preSaveData);
}
