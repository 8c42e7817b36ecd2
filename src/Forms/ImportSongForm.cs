/*
 * A search-and-pick dialog works over a snapshot of songs. Typing in the search box runs
 * RefreshResults again. It keeps the songs whose file name, artist, title or category contains the
 * search text, ignoring case, lists at most the first 100, and preselects the first. Each list
 * item is drawn by hand as two lines. A double-click or SELECT stores the selected song in
 * SelectedSong and closes with OK; CLOSE closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    public class ImportSongForm : Form
    {
        private readonly List<Song> songs;
        private readonly TextBox search;
        private readonly ListBox results;

        public ImportSongForm(IEnumerable<Song> songs)
        {
            // ToList takes a snapshot, so a lazy query passed in is evaluated once here rather
            // than on every keystroke.
            this.songs = songs == null ? new List<Song>() : songs.ToList();
            Text = "Import Song";
            StartPosition = FormStartPosition.CenterParent;
            Width = 720;
            Height = 470;
            MinimumSize = new Size(620, 390);
            BackColor = Color.Black;
            ForeColor = Color.White;

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 46;
            top.BackColor = Color.Black;

            Label label = new Label();
            label.Text = "Search";
            label.Top = 13;
            label.Left = 12;
            label.Width = 58;
            label.ForeColor = Color.FromArgb(180, 180, 180);

            search = new TextBox();
            search.Top = 10;
            search.Left = 76;
            search.Width = 614;
            search.Height = 24;
            search.BackColor = Color.FromArgb(12, 12, 12);
            search.ForeColor = Color.White;
            search.BorderStyle = BorderStyle.FixedSingle;
            // Filtering runs on every text change, so each keystroke scans the whole song list
            // again.
            search.TextChanged += delegate { RefreshResults(); };

            results = new ListBox();
            results.Dock = DockStyle.Fill;
            results.BackColor = Color.Black;
            results.ForeColor = Color.White;
            results.BorderStyle = BorderStyle.None;
            // OwnerDrawFixed with 34-pixel items leaves room for the title line at +5 and the
            // detail line at +19 that DrawItem draws.
            results.DrawMode = DrawMode.OwnerDrawFixed;
            results.ItemHeight = 34;
            results.DoubleClick += delegate(object sender, EventArgs args) { ChooseCurrent(); };
            results.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                // The index is -1 when there is no item to draw, for example when the result list
                // is empty.
                if (args.Index < 0)
                {
                    return;
                }

                bool selected = (args.State & DrawItemState.Selected) != 0;
                Graphics g = args.Graphics;
                // The background and divider line are painted first, so the text is drawn over
                // them. The brushes, pen and fonts are created for each item and released by the
                // using blocks.
                using (Brush back = new SolidBrush(selected ? Color.FromArgb(32, 32, 32) : Color.Black))
                using (Pen line = new Pen(Color.FromArgb(22, 22, 22)))
                {
                    g.FillRectangle(back, args.Bounds);
                    g.DrawLine(line, args.Bounds.Left, args.Bounds.Bottom - 1, args.Bounds.Right, args.Bounds.Bottom - 1);
                }

                Song song = results.Items[args.Index] as Song;
                // The first line shows the file name rather than Title; a non-Song item draws two
                // blank lines.
                string title = song == null ? String.Empty : song.FileName;
                string meta = song == null ? String.Empty : song.Artist + "   " + song.Duration + "   " + song.Category;

                using (Font titleFont = new Font("Microsoft Sans Serif", 8.75f, FontStyle.Regular))
                using (Font metaFont = new Font("Microsoft Sans Serif", 8f, FontStyle.Regular))
                using (Brush titleBrush = new SolidBrush(Color.White))
                using (Brush metaBrush = new SolidBrush(Color.FromArgb(150, 150, 150)))
                {
                    g.DrawString(title, titleFont, titleBrush, args.Bounds.Left + 8, args.Bounds.Top + 5);
                    g.DrawString(meta, metaFont, metaBrush, args.Bounds.Left + 8, args.Bounds.Top + 19);
                }
            };

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 42;
            bottom.BackColor = Color.Black;

            Button select = new Button();
            select.Text = "SELECT";
            select.Width = 108;
            select.Height = 28;
            select.Left = 576;
            select.Top = 7;
            select.BackColor = Color.Black;
            select.ForeColor = Color.FromArgb(255, 180, 0);
            select.FlatStyle = FlatStyle.Flat;
            select.FlatAppearance.BorderColor = Color.FromArgb(255, 180, 0);
            select.Click += delegate { ChooseCurrent(); };

            Button close = new Button();
            close.Text = "CLOSE";
            close.Width = 96;
            close.Height = 28;
            close.Left = 464;
            close.Top = 7;
            close.BackColor = Color.Black;
            close.ForeColor = Color.White;
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderColor = Color.FromArgb(75, 75, 75);
            close.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            top.Controls.Add(label);
            top.Controls.Add(search);
            bottom.Controls.Add(select);
            bottom.Controls.Add(close);
            // Docking is applied in reverse order of addition, so the top and bottom panels, added
            // last, take their edges first and the list fills the space between them.
            Controls.Add(results);
            Controls.Add(bottom);
            Controls.Add(top);
            // The first refresh runs with an empty search, which lists the first 100 songs.
            RefreshResults();
        }

        public Song SelectedSong { get; private set; }

        private void RefreshResults()
        {
            List<Song> filtered = songs.Where(delegate(Song song)
            {
                // The term is worked out again for each song inside the filter; a blank or
                // all-space search matches every song.
                string term = search.Text == null ? String.Empty : search.Text.Trim().ToUpperInvariant();
                if (term.Length == 0)
                {
                    return true;
                }
                // Both sides are upper-cased invariantly, so "abba" matches an artist "ABBA" or a
                // file name containing "Abba".
                return Contains(song.FileName, term) || Contains(song.Artist, term) || Contains(song.Title, term) || Contains(song.Category, term);
            }).Take(100).ToList();

            // BeginUpdate and EndUpdate stop the list from repainting once per added item.
            results.BeginUpdate();
            results.Items.Clear();
            foreach (Song song in filtered)
            {
                results.Items.Add(song);
            }
            results.EndUpdate();
            // Preselecting the first match lets SELECT work without a click. With no matches
            // nothing is selected, and ChooseCurrent then does nothing.
            if (results.Items.Count > 0)
            {
                results.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A null or empty field never matches.
        /// </summary>
        private bool Contains(string value, string term)
        {
            return !String.IsNullOrEmpty(value) && value.ToUpperInvariant().Contains(term);
        }

        private void ChooseCurrent()
        {
            // The type check turns SELECT into a no-op when nothing is selected, so the dialog
            // stays open.
            if (results.SelectedItem is Song)
            {
                SelectedSong = (Song)results.SelectedItem;
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
