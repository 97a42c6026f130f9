/*
 * Keeps a short trail of recent stereo frames and paints them as a phase scope over a fixed grid.
 * SetFrame adds each new fresh frame to the trail, empties it when a frame is null, silent or
 * stale, and requests a repaint either way. OnPaint reads the trail and the current frame, draws
 * the grid, then plots each frame oldest first, so newer traces are drawn brighter and on top, and
 * finally adds the labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GartaNia
{
    /// <summary>
    /// Stereo phase oscilloscope: the L audio signal against the R audio signal
    /// as a live Lissajous figure. The L and R axes lie on the diagonals, so
    /// monophonic signals draw a vertical line, opposite-phase signals draw
    /// a horizontal line, and stereo-width signals spread into an elliptical shape.
    /// </summary>
    public sealed class StereoPhaseScope : Control
    {
        /// <summary>
        /// Holds at most four frames, oldest first; this order sets each trace's brightness in
        /// OnPaint.
        /// </summary>
        private readonly Queue<StereoScopeFrame> trail = new Queue<StereoScopeFrame>();
        private StereoScopeFrame frame = StereoScopeFrame.Empty;

        public StereoPhaseScope()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(2, 9, 12);
            AccessibleName = "Stereo phase scope from live audio";
        }

        public void SetFrame(StereoScopeFrame value)
        {
            // Any null, silent or stale frame clears the whole trail, so no old trace stays on
            // screen.
            if (value == null || !value.HasSignal || !value.Fresh)
            {
                frame = StereoScopeFrame.Empty;
                trail.Clear();
            }
            else if (!ReferenceEquals(value, frame))
            {
                // Only a different instance is queued, so passing the same frame again does not
                // fill the trail with copies.
                frame = value;
                trail.Enqueue(value);
                while (trail.Count > 4)
                {
                    trail.Dequeue();
                }
            }

            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            if (Width < 40 || Height < 70)
            {
                return;
            }

            // Example: a 200x200 control gives Min(164, 136) / 2 = 68, leaving margins for the
            // title and status text; tiny sizes fall back to 8.
            float radius = Math.Max(8f, Math.Min(Width - 36, Height - 64) / 2f);
            float cx = Width / 2f;
            // The centre sits below the title band rather than at mid-height.
            float cy = 22f + radius;

            using (Pen border = new Pen(Color.FromArgb(65, 105, 104)))
            {
                g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
            }

            using (Pen grid = new Pen(Color.FromArgb(31, 74, 67)))
            {
                for (int ring = 1; ring <= 3; ring++)
                {
                    g.DrawEllipse(grid, cx - radius * ring / 3f, cy - radius * ring / 3f,
                        radius * 2f * ring / 3f, radius * 2f * ring / 3f);
                }

                g.DrawLine(grid, cx - radius, cy, cx + radius, cy);
                g.DrawLine(grid, cx, cy - radius, cx, cy + radius);
                // 0.707 is about cos 45°, so these two diagonals are the L and R axes.
                g.DrawLine(grid, cx - radius * 0.707f, cy - radius * 0.707f, cx + radius * 0.707f, cy + radius * 0.707f);
                g.DrawLine(grid, cx - radius * 0.707f, cy + radius * 0.707f, cx + radius * 0.707f, cy - radius * 0.707f);
            }

            int age = 0;
            foreach (StereoScopeFrame item in trail)
            {
                if (!item.Fresh)
                {
                    continue;
                }

                // Samples are read as interleaved L,R pairs; an odd trailing value is ignored.
                PointF[] pts = new PointF[item.Samples.Length / 2];

                // Scales each frame's own peak to 0.63 of the radius; the 0.03 floor keeps
                // near-silent frames from being magnified without limit.
                float gain = 0.63f * radius / Math.Max(0.03f, item.Peak);

                for (int i = 0; i < pts.Length; i++)
                {
                    float l = item.Samples[i * 2];
                    float r = item.Samples[i * 2 + 1];
                    // Rotates by 45°: with l = r = 0.5 the x offset is 0 and the point rises
                    // straight up, while l = -r moves only sideways.
                    pts[i] = new PointF(
                        cx + (r - l) * 0.7071f * gain,
                        cy - (l + r) * 0.7071f * gain);
                }

                if (pts.Length < 2)
                {
                    continue;
                }

                // With four drawn frames, light is 98, 142, 186 and 230 from oldest to newest; age
                // counts only frames that reach this point, but the divisor is the whole trail.
                int light = 55 + 175 * ++age / Math.Max(1, trail.Count);
                // The wide glow gets a third of the trace's alpha, capped at 60.
                using (Pen glow = new Pen(Color.FromArgb(Math.Min(60, light / 3), 84, 255, 180), 4f))
                {
                    g.DrawLines(glow, pts);
                }
                using (Pen trace = new Pen(Color.FromArgb(Math.Min(240, light), 112, 255, 180), 1.2f))
                {
                    g.DrawLines(trace, pts);
                }
            }

            using (Font font = new Font("Consolas", 8f))
            {
                TextRenderer.DrawText(g, "STEREO PHASE", font, new Rectangle(3, 4, Width - 6, 15),
                    Color.FromArgb(116, 202, 178), TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, "L", font, new Point((int)(cx - radius * 0.76f) - 8, (int)(cy - radius * 0.76f) - 8), Theme.Dim);
                TextRenderer.DrawText(g, "R", font, new Point((int)(cx + radius * 0.76f), (int)(cy - radius * 0.76f) - 8), Theme.Dim);
                // The status text follows the latest frame, not the trail.
                TextRenderer.DrawText(g, frame.HasSignal ? "LIVE AUDIO" : "NO AUDIO", font,
                    new Rectangle(2, Height - 19, Width - 4, 15),
                    frame.HasSignal ? Theme.Signal : Theme.Dim,
                    TextFormatFlags.HorizontalCenter);
            }
        }
    }
}
