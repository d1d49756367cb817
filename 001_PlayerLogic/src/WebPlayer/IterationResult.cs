/*
 * Holds what happened in one playback iteration: its phase, selector, find status, error message
 * and execution error code. ToString turns the fields into one dash-separated line.
 */
using System.Collections.Generic;
using Cyvovel.Infra.Data.Enums;

namespace PlayerLogic.WebPlayer
{
    public class IterationResult
    {
        public string Phase { get; set; }
        public string Selector { get; set; }
        public string ErrorMessage { get; set; }
        public FindElementResultStatus? FindStatus { get; set; }
        public ErrorCodes? ExecuteErrorCode { get; set; }

        /// <summary>
        /// Return the fields as one line
        /// </summary>
        public override string ToString()
        {
            var fullMessageParts = new List<string>();
            // Phase is always added, even when it is null or empty; string.Join turns a null Phase
            // into an empty first segment.
            fullMessageParts.Add(Phase);
            
            if (string.IsNullOrEmpty(Selector)== false) { fullMessageParts.Add("selector: " + Selector);}
            if (FindStatus != null) { fullMessageParts.Add(FindStatus.ToString()); }
            if (string.IsNullOrEmpty(ErrorMessage)==false) { fullMessageParts.Add(ErrorMessage); }

            // For example, Phase "Find", Selector "#a", no FindStatus and ErrorMessage "timeout"
            // give "Find - selector: #a - timeout". ExecuteErrorCode is never part of the text.
            return string.Join(" - ", fullMessageParts);

        }

    }
}
