/*
 * Turns a serialized run result string back into a ScriptRunResult object.
 */
namespace PlayerLogic.Interfaces;

public interface IScriptRunResultDeserializer
{
    TelraVan.Player.ScriptRunResult.ScriptRunResult Deserialize(string runResultStr);
}
