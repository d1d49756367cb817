/*
 * Evaluates the variables of one instruction and returns the expression resolver's evaluation
 * result.
 */
using TelraVan.Player.PlayableScript;
using Cyvovel.Infra.ExpressionResolver.Cyvovel;

namespace PlayerLogic.Interfaces
{
	/// <summary>
	/// Resolving Variables
	/// </summary>
	public interface IVariablesResolver
	{
		EvaluationResult Resolve(PlayableScriptBaseInstruction instruction);
	}
}
