/*
 * Shared colours and fonts for the dialogs, plus one helper that gives a DataGridView the common
 * read-only look. Everything is static and created once, when the class is first used, so every
 * form shares the same Font instances.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenvaBex.Forms
{
    /// <summary>
    /// The dialogs' colours and fonts, in the main window's navy palette.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Window = Color.FromArgb(6, 17, 31);
        public static readonly Color Panel = Color.FromArgb(10, 29, 49);
        public static readonly Color PanelAlt = Color.FromArgb(13, 39, 64);
        public static readonly Color Header = Color.FromArgb(22, 68, 105);
        public static readonly Color Text = Color.White;
        public static readonly Color Muted = Color.FromArgb(150, 170, 190);
        public static readonly Color Accent = Color.FromArgb(46, 169, 223);
        public static readonly Color AccentGreen = Color.FromArgb(0, 138, 80);
        public static readonly Color AccentOrange = Color.FromArgb(230, 140, 30);
        public static readonly Color Danger = Color.FromArgb(178, 32, 40);
        public static readonly Font BodyFont = new Font("Segoe UI", 9F);
        public static readonly Font SectionFont = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        /// <summary>
        /// The generic monospace family is used, so the actual typeface depends on the system.
        /// </summary>
        public static readonly Font MonoFont = new Font(FontFamily.GenericMonospace, 9F);

        /// <summary>
        /// A read-only list of whole rows whose columns fill the width by their FillWeight, as the
        /// main window's grids are.
        /// </summary>
        public static void ApplyGrid(DataGridView grid)
        {
            // Read-only with no adding, deleting or row resizing, selection is the only
            // interaction left. FullRowSelect makes any click select the whole row, which callers
            // read through each row's Selected flag.
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = Panel;
            grid.BorderStyle = BorderStyle.None;
            // With header visual styles on, the header colours set below would be replaced by the
            // system theme.
            grid.EnableHeadersVisualStyles = false;
            grid.GridColor = Header;
            grid.RowHeadersVisible = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Header;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
            grid.ColumnHeadersDefaultCellStyle.Font = SectionFont;
            grid.DefaultCellStyle.BackColor = Panel;
            grid.DefaultCellStyle.ForeColor = Text;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(17, 101, 157);
            grid.DefaultCellStyle.SelectionForeColor = Text;
            // Alternating rows use PanelAlt to stripe against Panel. Selected rows use a brighter
            // blue that is not one of the named fields.
            grid.AlternatingRowsDefaultCellStyle.BackColor = PanelAlt;
        }
    }
}
