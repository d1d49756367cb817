using System.Drawing;

namespace PlayerLogic.WebPlayer.Selenium
{
    public abstract partial class ChromiumSeleniumIntegrator
    {
        /// <summary>
        /// The browser window's maximized flag and size. The default value (not maximized, empty
        /// size) means nothing was captured.
        /// </summary>
        public struct WindowState
        {
            public bool IsMaximized { get; set; }

            public Size Size { get; set; }
        }

        /// <summary>
        /// The way a table has to scroll horizontally to bring a cell into view.
        /// </summary>
        public enum ScrollDirection
        {
            None,
            Left,
            Right
        }
    }
}
