namespace PlayerLogic.WebPlayer.Selenium
{
    /// <summary>
    /// The properties a recorded frame list gives for one frame.
    /// </summary>
    public class FrameProperties
    {
        public string id { get; set; }

        public string name { get; set; }

        public string title { get; set; }

        public string className { get; set; }

        public string index { get; set; }
    }
}
