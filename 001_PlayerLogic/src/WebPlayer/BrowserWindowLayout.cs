/*
 * Decides the browser window layout for a web instruction. Full screen, MAXIMIZED or SIDE_BY_SIDE
 * count as setting the layout, and any other instruction has its window restored afterward. The
 * side-by-side target is 1457 by 980, also offered as the command-line argument
 * "--window-size=1457,980".
 */
using System;
using TelraVan.Player.PlayableScript;

namespace PlayerLogic.WebPlayer
{
    public static class BrowserWindowLayout
    {
        public const string Maximized = "MAXIMIZED";
        public const string SideBySide = "SIDE_BY_SIDE";

        /// <summary>
        /// Target window width for the side-by-side layout.
        /// </summary>
        public const int SideBySideWidth = 1457;

        /// <summary>Target window height for the side-by-side layout.</summary>
        public const int SideBySideHeight = 980;

        /// <summary>Pixel tolerance before a side-by-side resize is needed.</summary>
        public const int SizeTolerance = 50;

        public static readonly string WindowSizeArgument = $"--window-size={SideBySideWidth},{SideBySideHeight}";

        public static bool IsSideBySide(PlayableScriptWebInstruction instruction) =>
            instruction.BrowserWindowMode == SideBySide;

        /// <summary>
        /// Mode strings are compared ordinally and case-sensitively, so "maximized" does not match.
        /// </summary>
        public static bool SetsWindowLayout(PlayableScriptWebInstruction instruction) =>
            instruction.IsFullScreen || instruction.BrowserWindowMode == Maximized || instruction.BrowserWindowMode == SideBySide;

        public static bool ShouldRestoreWindowAfter(PlayableScriptWebInstruction instruction) =>
            !SetsWindowLayout(instruction);

        /// <summary>
        /// Resizes when the window is maximized or either side is more than 50 pixels off. A 1500
        /// by 1000 window differs by 43 and 20, so no resize is needed; 1400 by 980 differs by 57
        /// in width, so it is resized. A difference of exactly 50 does not trigger a resize.
        /// </summary>
        public static bool NeedsSideBySideResize(bool isMaximized, int width, int height) =>
            isMaximized
            || Math.Abs(width - SideBySideWidth) > SizeTolerance
            || Math.Abs(height - SideBySideHeight) > SizeTolerance;
    }
}
