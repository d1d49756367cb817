/*
 * Parameters for CaptureValueFromFileAiCommand: the variable name that receives the AI answer, the
 * question sent along with the file, and the local path of the file to read.
 */
using TelraVan.Interfaces.Player;
using TelraVan.Player.PlayableScript;
using System.Collections.Generic;

namespace PlayerLogic.Commands
{
    public class CaptureValueFromFileAiCommandParams : CommandParams
    {
        /// <summary>
        /// Defaults are empty strings rather than null, unlike the three properties below.
        /// </summary>
        public string ParamName { get; set; } = string.Empty;
        public string Query { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;

        public CaptureValueFromFileAiCommandParams(
            IPlayParameters playParameters, IEnumerable<PlayableScriptVariable> variables) : base(
            playParameters, variables)
        {
        }

        public string S3FolderPath { get; set; }
        public string S3FileName { get; set; }
        public string FileUrl { get; set; }
    }
}
