/*
 * Paints a dark console-style panel background in layers: a top-to-bottom gradient, faint
 * horizontal lines every four pixels, then a light outer frame and a thick dark inner frame, each
 * drawn over the last; double buffering limits flicker on repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GartaNia {
    public sealed class ConsoleSurface : TableLayoutPanel {
        public ConsoleSurface() {
            DoubleBuffered = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Skips drawing when the panel is too small for the gradient rectangle and the inset
            // frames.
            if (Width < 2 || Height < 2) {
                return;
            }

            using (var brush = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(24, 31, 39),
                Color.FromArgb(6, 9, 13),
                90F)) {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            using (var scanlines = new Pen(Color.FromArgb(10, 170, 190, 210))) {
                // Lines fall at y = 2, 6, 10 and so on; an alpha of 10 keeps them faint over the
                // gradient.
                for (var y = 2; y < Height; y += 4) {
                    e.Graphics.DrawLine(scanlines, 0, y, Width, y);
                }
            }

            using (var outer = new Pen(Color.FromArgb(74, 88, 101))) {
                e.Graphics.DrawRectangle(outer, 1, 1, Width - 3, Height - 3);
            }

            using (var inner = new Pen(Color.FromArgb(2, 4, 7), 2)) {
                e.Graphics.DrawRectangle(inner, 4, 4, Width - 9, Height - 9);
            }
        }
    }
}
