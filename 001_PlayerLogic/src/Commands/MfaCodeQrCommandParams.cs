using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{
    /// <summary>
    /// The secret and settings of a time-based one-time code, as read from an authenticator QR
    /// code, and the variable that receives the code. Algorithm, digits and period default to the
    /// usual authenticator values when the QR code leaves them out.
    /// </summary>
    public class MfaCodeQrCommandParams : CommandParams
    {
        public MfaCodeQrCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }

        public string Secret { get; set; } = string.Empty;

        public string Algorithm { get; set; } = "SHA1";

        public int Digits { get; set; } = 6;

        public int Period { get; set; } = 30;

        public string ParameterName { get; set; } = string.Empty;
    }
}
