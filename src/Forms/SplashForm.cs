/*
 * Shows a borderless, always-on-top window centred on screen, with a logo image above a title and
 * a thin accent bar, arranged in a three-row table layout. The logo is read once, during
 * construction, from a file in the application's base directory. It is copied into a bitmap owned
 * by the form and disposed when the form closes. When the file is absent, the picture area stays
 * empty.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenvaBex.Forms
{
    public sealed class SplashForm : Form
    {
        private Image logo;

        public SplashForm()
        {
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(680, 430);
            BackColor = Theme.Window;
            ShowInTaskbar = false;
            TopMost = true;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 3;
            layout.Padding = new Padding(28);
            layout.BackColor = BackColor;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row 0 takes whatever height the two fixed rows leave: 430 minus 56 of padding is
            // 374, and 374 minus 78 leaves 296 pixels for the logo.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            Controls.Add(layout);

            logo = LoadLogo();
            PictureBox picture = new PictureBox();
            picture.Dock = DockStyle.Fill;
            picture.Image = logo;
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            picture.BackColor = BackColor;
            picture.Margin = new Padding(0);

            Label title = new Label();
            title.Dock = DockStyle.Fill;
            title.Text = "AIR PLAY LOADING";
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.ForeColor = System.Drawing.Color.White;
            title.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold);
            title.BackColor = BackColor;

            Panel divider = new Panel();
            divider.Dock = DockStyle.Fill;
            divider.Height = 3;
            divider.BackColor = Theme.Accent;
            // Dock Fill overrides Height, so the bar's thickness comes from its 24 pixel row minus
            // 7 and 14 of vertical margin, which is 3 pixels. The 110 pixel side margins narrow it
            // to 680 - 56 - 220 = 404 pixels, centred.
            divider.Margin = new Padding(110, 7, 110, 14);

            layout.Controls.Add(picture, 0, 0);
            layout.Controls.Add(title, 0, 1);
            layout.Controls.Add(divider, 0, 2);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The null check covers a missing logo file and skips the dispose on any later close.
            if (logo != null)
            {
                logo.Dispose();
                logo = null;
            }

            base.OnFormClosed(e);
        }

        private static Image LoadLogo()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIR-PLAY-LOGO.ico.png");
            // Returning null leaves the PictureBox blank instead of throwing.
            if (!File.Exists(path)) return null;

            // Image.FromFile keeps the file locked until the image is disposed, so the pixels are
            // copied into a new Bitmap and the source is released at once.
            using (Image image = Image.FromFile(path))
            {
                return new Bitmap(image);
            }
        }
    }
}
