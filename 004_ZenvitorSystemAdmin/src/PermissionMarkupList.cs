/*
 * Lists PermissionItem entries in fixed 42 px rows. Replace fills the list in one batch.
 * OnDrawItem paints each row with the name at full size and the module and path at 85% size, in a
 * muted grey that depends on Dark. A selected row uses a fixed crimson fill with white and
 * pale-pink text.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Owner-drawn multi-select list of PermissionForm: each PermissionItem shows its name on the
    /// first line and its module and path, muted, on the second.
    /// </summary>
    internal sealed class PermissionMarkupList : ListBox
    {
        internal bool Dark { get; set; }

        internal PermissionMarkupList()
        {
            Dock = DockStyle.Fill;
            BorderStyle = BorderStyle.None;
            DrawMode = DrawMode.OwnerDrawFixed;
            // 42 px fits a 20 px name line, offset 3 px, plus an 18 px detail line (42 - 24).
            ItemHeight = 42;
            SelectionMode = SelectionMode.MultiExtended;
            IntegralHeight = false;
        }

        /// <summary>Replaces every item in one update, so the list repaints once.</summary>
        internal void Replace(IEnumerable<PermissionItem> items)
        {
            BeginUpdate();
            try
            {
                Items.Clear();
                foreach (PermissionItem item in items) Items.Add(item);
            }
            finally { EndUpdate(); }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // This guards against draw requests outside the item range, such as index -1.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            PermissionItem item = (PermissionItem)Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // The selection colour is the same in light and dark mode.
            Color back = selected ? Color.FromArgb(183, 28, 80) : BackColor;
            Color fore = selected ? Color.White : ForeColor;
            Color muted = selected ? Color.FromArgb(235, 220, 226) : Dark ? Color.FromArgb(150, 160, 170) : Color.FromArgb(94, 104, 119);
            using (Brush brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds);
            Rectangle top = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 3, e.Bounds.Width - 12, 20);
            Rectangle bottom = new Rectangle(top.X, top.Bottom, top.Width, e.Bounds.Height - 24);
            TextRenderer.DrawText(e.Graphics, item.Name, Font, top, fore, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // With no Module, only the Path is shown. Otherwise the line reads "Module · Path".
            string detail = string.IsNullOrEmpty(item.Module) ? item.Path : item.Module + " · " + item.Path;
            // A smaller font is created and disposed for each row drawn.
            using (Font small = new Font(Font.FontFamily, Font.Size * 0.85f))
                TextRenderer.DrawText(e.Graphics, detail, small, bottom, muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
