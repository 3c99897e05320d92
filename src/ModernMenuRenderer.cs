/*
 * Replaces the professional renderer's gradients with flat colours for a context menu. Drawing of
 * the text itself stays with the base renderer once the colour is set.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EasyWin
{
    // Flat look of the context menu: white, light grey hover, thin light lines.
    class ModernMenuRenderer : ToolStripProfessionalRenderer
    {
        static readonly Color Line = Color.FromArgb(228, 230, 235);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.Clear(Color.White);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width - 1 and Height - 1 keep the right and bottom edges of the one-pixel outline
            // inside the strip.
            using (Pen p = new Pen(Line))
                e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only a hovered, enabled item gets a fill; every other item shows the white strip
            // background.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(241, 242, 245)))
                e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The line runs across the middle of the separator, 8 pixels in from each side.
            int y = e.Item.Height / 2;
            using (Pen p = new Pen(Line))
                e.Graphics.DrawLine(p, 8, y, e.Item.Width - 8, y);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Color.FromArgb(22, 26, 32) : Color.FromArgb(139, 147, 161);
            base.OnRenderItemText(e);
        }
    }
}
