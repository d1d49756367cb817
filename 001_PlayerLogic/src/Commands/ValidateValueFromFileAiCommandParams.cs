/*
 * Holds the query and file path sent together to the AI. Query and FilePath default to empty
 * strings, so an absent value reaches the path checks as empty rather than null.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.Commands
{

    public class ValidateValueFromFileAiCommandParams : CommandParams
    {
        public string Query { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;

        public ValidateValueFromFileAiCommandParams(
            IPlayParameters playParameters,
            IEnumerable<PlayableScriptVariable> variables)
            : base(playParameters, variables)
        {
        }

        public string S3FolderPath { get; set; }
        public string S3FileName { get; set; }
        public string FileUrl { get; set; }
    }
}
