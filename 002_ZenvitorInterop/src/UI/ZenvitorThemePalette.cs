/*
 * Supplies the colors for the light and dark UI themes. For builds a new palette on each call: the
 * accent is the same in both modes, while every other color is picked by the dark flag in the
 * constructor.
 */
using System.Drawing;

namespace Zenvitor.Interop.UI
{
    internal sealed class ZenvitorThemePalette
    {
        /// <summary>
        /// Private so palettes are created only through For; all properties have private setters
        /// and are set only here, so a palette never changes after creation.
        /// </summary>
        private ZenvitorThemePalette(bool isDark)
        {
            IsDark = isDark;
            Accent = Color.FromArgb(183, 28, 80);
            AccentSoft = isDark ? Color.FromArgb(58, 23, 38) : Color.FromArgb(253, 235, 242);
            Background = isDark ? Color.FromArgb(15, 18, 23) : Color.FromArgb(247, 248, 250);
            Surface = isDark ? Color.FromArgb(31, 38, 48) : Color.White;
            SurfaceAlternative = isDark ? Color.FromArgb(24, 32, 42) : Color.FromArgb(245, 245, 245);
            Border = isDark ? Color.FromArgb(63, 72, 86) : Color.FromArgb(216, 222, 232);
            Text = isDark ? Color.FromArgb(245, 245, 245) : Color.FromArgb(51, 51, 52);
            MutedText = isDark ? Color.FromArgb(185, 190, 200) : Color.FromArgb(143, 143, 143);
            Sidebar = isDark ? Color.FromArgb(13, 18, 24) : Color.FromArgb(51, 51, 52);
        }

        public bool IsDark { get; private set; }
        public Color Accent { get; private set; }
        public Color AccentSoft { get; private set; }
        public Color Background { get; private set; }
        public Color Surface { get; private set; }
        public Color SurfaceAlternative { get; private set; }
        public Color Border { get; private set; }
        public Color Text { get; private set; }
        public Color MutedText { get; private set; }
        public Color Sidebar { get; private set; }

        public static ZenvitorThemePalette For(bool dark)
        {
            return new ZenvitorThemePalette(dark);
        }
    }
}
