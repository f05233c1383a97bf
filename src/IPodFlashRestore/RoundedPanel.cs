/*
 * A double-buffered panel that paints its own background as a rounded rectangle, filled with
 * BackColor and outlined with BorderColor when one is set. It repaints on every resize.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IPodFlashRestore
{
    internal sealed class RoundedPanel : Panel
    {
        public RoundedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        public int Radius { get; set; }
        public Color BorderColor { get; set; }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing to the parent's color first makes the corners outside the arcs blend with
            // what lies behind the panel.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Arc diameter is twice Radius, capped at one less than the shorter side and at least
            // 1; Radius 12 on a 100x20 panel gives min(24, 19) = 19.
            int d = System.Math.Max(1, System.Math.Min(2 * Radius, System.Math.Min(Width, Height) - 1));
            using (GraphicsPath path = new GraphicsPath())
            using (SolidBrush fill = new SolidBrush(BackColor))
            {
                path.AddArc(0, 0, d, d, 180, 90);
                // Width - 1 and Height - 1 keep the right and bottom edges inside the client area,
                // so the border is not clipped.
                path.AddArc(Width - 1 - d, 0, d, d, 270, 90);
                path.AddArc(Width - 1 - d, Height - 1 - d, d, d, 0, 90);
                path.AddArc(0, Height - 1 - d, d, d, 90, 90);
                path.CloseFigure();
                e.Graphics.FillPath(fill, path);
                if (!BorderColor.IsEmpty) using (Pen pen = new Pen(BorderColor)) e.Graphics.DrawPath(pen, path);
            }
        }
    }
}
