/*
 * Custom WinForms controls for the station window: two stock controls subclassed only to switch on
 * double buffering, two level meters, and a logo panel. Callers push levels through SetLevels.
 * SetLevels clamps them to 0..1, stores them and invalidates, and the drawing happens later in
 * OnPaint. BroadcastSignalMeter reuses VuMeter's static Clamp and PaintBar, so both meters share
 * the same bar colours and thresholds. LogoBox paints whatever Logo, StretchLogo and
 * PlaceholderText hold when the next repaint happens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenvaBex.Controls
{
    /// <summary>
    /// A Label painted double-buffered, so the 100 ms timer's text updates do not flicker.
    /// </summary>
    public class StableLabel : Label
    {
        public StableLabel()
        {
            // DoubleBuffered is protected on Control, which is why a subclass is needed to set it.
            DoubleBuffered = true;
        }
    }

    /// <summary>
    /// A DataGridView painted double-buffered, so refreshing rows does not flicker.
    /// </summary>
    public class StableDataGridView : DataGridView
    {
        public StableDataGridView()
        {
            DoubleBuffered = true;
        }
    }

    /// <summary>
    /// Two horizontal level bars, left above right; levels run from 0 to 1.
    /// </summary>
    public class VuMeter : Control
    {
        private float left;
        private float right;

        public VuMeter()
        {
            // UserPaint with AllPaintingInWmPaint lets OnPaint draw everything through the double
            // buffer. ResizeRedraw repaints the whole control on resize, because the bar widths
            // depend on Width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(4, 12, 22);
        }

        /// <summary>
        /// Out-of-range values are clamped, so 1.4 paints a full bar and -0.2 an empty one.
        /// Invalidate only queues the repaint; it does not draw at once.
        /// </summary>
        public void SetLevels(float leftLevel, float rightLevel)
        {
            left = Clamp(leftLevel);
            right = Clamp(rightLevel);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Two equal bars with 2 px margins and a 2 px gap: Height 30 gives half = 12, with the
            // bars at y 2 and y 16. The floor of 1 keeps a very short control from getting zero or
            // negative bar heights.
            int half = Math.Max(1, (Height - 6) / 2);
            PaintBar(e.Graphics, new Rectangle(2, 2, Width - 4, half), left);
            PaintBar(e.Graphics, new Rectangle(2, 4 + half, Width - 4, half), right);
        }

        internal static float Clamp(float level)
        {
            return Math.Max(0f, Math.Min(1f, level));
        }

        /// <summary>
        /// Green up to 70 %, amber to 90 %, red above.
        /// </summary>
        internal static void PaintBar(Graphics graphics, Rectangle area, float level)
        {
            using (SolidBrush track = new SolidBrush(Color.FromArgb(20, 40, 60)))
            {
                graphics.FillRectangle(track, area);
            }
            // The width is truncated: a 200 px track at level 0.75 fills 150 px, drawn amber
            // because 0.75 > 0.7. A level of exactly 0.9 stays amber, because the tests are
            // strict.
            int width = (int)(area.Width * level);
            Color color = level > 0.9f ? Color.FromArgb(235, 30, 38) : level > 0.7f ? Color.FromArgb(255, 190, 0) : Color.FromArgb(40, 200, 90);
            using (SolidBrush fill = new SolidBrush(color))
            {
                graphics.FillRectangle(fill, area.X, area.Y, width, area.Height);
            }
        }
    }

    /// <summary>
    /// The broadcast input's level bars and a lamp that blinks while the stream is on air.
    /// </summary>
    public class BroadcastSignalMeter : Control
    {
        private float left;
        private float right;
        private bool active;

        public BroadcastSignalMeter()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(4, 12, 22);
        }

        /// <summary>
        /// Setting BlinkOn does not invalidate, so the lamp shows the new state on the next
        /// repaint, such as the one SetLevels queues.
        /// </summary>
        public bool BlinkOn { get; set; }

        public void SetLevels(float leftLevel, float rightLevel, bool isActive)
        {
            left = VuMeter.Clamp(leftLevel);
            right = VuMeter.Clamp(rightLevel);
            active = isActive;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The lamp is a circle as tall as the control less 4 px (at least 4), and the bars
            // start 6 px to its right. Height 24 gives a 20 px lamp and bars from x = 26.
            int lamp = Math.Max(4, Height - 4);
            // The lamp switches between bright and dim red with BlinkOn only while active; when
            // inactive it stays grey.
            Color lampColor = active ? (BlinkOn ? Color.FromArgb(235, 30, 38) : Color.FromArgb(112, 13, 18)) : Color.FromArgb(40, 50, 60);
            using (SolidBrush brush = new SolidBrush(lampColor))
            {
                e.Graphics.FillEllipse(brush, 2, 2, lamp, lamp);
            }
            int x = lamp + 6;
            int half = Math.Max(1, (Height - 6) / 2);
            VuMeter.PaintBar(e.Graphics, new Rectangle(x, 2, Math.Max(1, Width - x - 2), half), left);
            VuMeter.PaintBar(e.Graphics, new Rectangle(x, 4 + half, Math.Max(1, Width - x - 2), half), right);
        }
    }

    /// <summary>
    /// Shows the logo scaled to fit (or stretched), or the placeholder text when there is none.
    /// </summary>
    public class LogoBox : Control
    {
        public LogoBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(7, 24, 41);
            ForeColor = Color.FromArgb(150, 170, 190);
        }

        public Image Logo { get; set; }

        public bool StretchLogo { get; set; }

        public string PlaceholderText { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle area = new Rectangle(Padding.Left, Padding.Top, Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
            if (Logo == null)
            {
                TextRenderer.DrawText(e.Graphics, PlaceholderText ?? string.Empty, Font, area, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            if (StretchLogo)
            {
                e.Graphics.DrawImage(Logo, area);
                return;
            }
            // Uniform fit: the smaller ratio keeps the whole image inside the padded area. A
            // 400×100 logo in a 200×100 area gets scale 0.5, so it is drawn 200×50 and centred 25
            // px down.
            float scale = Math.Min((float)area.Width / Logo.Width, (float)area.Height / Logo.Height);
            int width = (int)(Logo.Width * scale);
            int height = (int)(Logo.Height * scale);
            e.Graphics.DrawImage(Logo, area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
        }
    }
}
