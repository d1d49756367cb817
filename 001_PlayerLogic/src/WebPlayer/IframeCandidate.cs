namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// One element offered to the AI when healing a frame path: the frames it sits in and its
    /// minimized HTML.
    /// </summary>
    public class IframeCandidate
    {
        public List<string> IframePath { get; set; }

        public string MinimizedHtml { get; set; }

        public string ElementSelector { get; set; }
    }
}
