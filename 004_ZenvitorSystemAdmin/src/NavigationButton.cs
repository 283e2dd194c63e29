/*
 * Paints a borderless button as a round badge that holds a one-character mark chosen from Symbol,
 * followed by the caption. Colours come from the light or dark palette picked by Dark and switch
 * to the accent while Selected.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Owner-drawn entry of MainForm's navigation rail and home tiles: a small symbol badge and
    /// the caption, highlighted in the accent colour while Selected. A rail narrower than the
    /// caption shows the badge alone.
    /// </summary>
    internal sealed class NavigationButton : Button
    {
        internal string GroupName { get; set; } = string.Empty;
        internal string Symbol { get; set; } = "document";
        internal bool Dark { get; set; }
        internal bool Selected { get; set; }

        internal NavigationButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Width = 220;
            Height = 40;
            Margin = new Padding(0, 2, 0, 2);
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ZenvitorThemePalette p = ZenvitorThemePalette.For(Dark);
            Color back = Selected ? p.Accent : p.Surface;
            Color fore = Selected ? Color.White : p.Text;
            e.Graphics.Clear(back);
            // At the default height of 40, the badge is min(28, 32) = 28 px and sits 6 px from the
            // top. At a height of 30 it shrinks to 22.
            int badge = System.Math.Min(28, Height - 8);
            Rectangle icon = new Rectangle(8, (Height - badge) / 2, badge, badge);
            using (Brush brush = new SolidBrush(Selected ? p.AccentSoft : p.SurfaceAlternative))
                e.Graphics.FillEllipse(brush, icon);
            // Any other Symbol, including the default "document", falls through to "≡".
            string mark = Symbol == "home" ? "⌂" : Symbol == "users" ? "👤" : Symbol == "shield" ? "✓" : Symbol == "data" ? "▤" : "≡";
            TextRenderer.DrawText(e.Graphics, mark, Font, icon, Selected ? p.Accent : p.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The caption is drawn only when more than 16 px remain past the badge. With a 28 px
            // badge, icon.Right is 36, so Width must exceed 52.
            if (Width > icon.Right + 16)
            {
                // The caption starts 10 px after the badge and keeps a 4 px right margin.
                Rectangle caption = new Rectangle(icon.Right + 10, 0, Width - icon.Right - 14, Height);
                TextRenderer.DrawText(e.Graphics, Text, Font, caption, fore, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            }
            // The focus rectangle appears only when Windows shows keyboard cues.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, fore, back);
        }
    }
}
