/*
 * Defines four modal WinForms dialogs: a read-only view of the schema text, a three-button remove
 * prompt, a grid of schedule rules sorted by day and hour, and a song editor that builds a Song on
 * save. Each dialog builds all of its controls in its constructor and takes its colors and fonts
 * from Theme. Callers call ShowDialog and then read the result from public properties: Choice on
 * the remove prompt and Song on the editor. Both are set in click handlers just before
 * DialogResult. The schedule dialog parses each rule's day string into DayOfWeek values, both for
 * the DAY column and for the sort order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Data;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    /// <summary>
    /// Read-only window showing the schema in a fixed-width box with word wrap off and both scroll
    /// bars, so long statements scroll sideways instead of breaking across lines.
    /// </summary>
    public sealed class SchemaViewerForm : Form
    {
        public SchemaViewerForm()
        {
            Text = "SQLite Schema";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(820, 620);
            BackColor = Theme.Window;
            Font = Theme.BodyFont;

            TextBox box = new TextBox();
            box.Dock = DockStyle.Fill;
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Both;
            box.WordWrap = false;
            box.BackColor = Theme.Panel;
            box.ForeColor = Theme.Text;
            box.Font = Theme.MonoFont;
            // This shows the schema text RadioDatabase runs when it opens the file, not the tables
            // read from the file itself.
            box.Text = RadioDatabase.Schema;

            // The box is docked Fill and is the only control, so it takes the whole client area.
            Controls.Add(box);
        }
    }

    /// <summary>
    /// Choice is "Track", "Folder" or "Cancel" after a button press, and stays null if the window
    /// is closed from its title bar, because no click handler runs then.
    /// </summary>
    public sealed class RemoveChoiceForm : Form
    {
        /// <summary>
        /// Holds the choice key, not the button caption: the "Whole Folder" button stores "Folder".
        /// </summary>
        public string Choice { get; private set; }

        public RemoveChoiceForm()
        {
            Text = "NORTAREX Remove";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 150);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label
            {
                Text = "What do you want to remove?",
                Left = 18,
                Top = 18,
                Width = 320,
                Height = 28,
                ForeColor = Theme.Text,
                Font = Theme.SectionFont,
                TextAlign = ContentAlignment.MiddleCenter
            });
            // At Top 72 with width 86, the left offsets 28, 128 and 252 put the buttons in one row
            // with gaps of 14 and then 38 pixels.
            Controls.Add(CreateButton("Track", "Track", 28, Theme.Danger));
            Controls.Add(CreateButton("Whole Folder", "Folder", 128, Theme.AccentOrange));
            Controls.Add(CreateButton("Cancel", "Cancel", 252, Theme.PanelAlt));
        }

        /// <summary>
        /// Builds one fixed-position button. Its click handler stores the choice key and sets
        /// DialogResult, which closes the modal dialog.
        /// </summary>
        private Button CreateButton(string text, string choice, int left, Color color)
        {
            Button button = new Button
            {
                Text = text,
                Left = left,
                Top = 72,
                Width = 86,
                Height = 36,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            button.Click += (sender, args) =>
            {
                Choice = choice;
                // Any key other than "Cancel" counts as OK, so a new button is reported as OK
                // unless its key is "Cancel".
                DialogResult = (choice == "Cancel") ? DialogResult.Cancel : DialogResult.OK;
            };
            return button;
        }
    }

    /// <summary>
    /// Read-only list of schedule rules. When there are none, it shows one greyed placeholder row
    /// naming the library categories.
    /// </summary>
    public sealed class ScheduleInfoForm : Form
    {
        /// <summary>
        /// Sorted once in the constructor and not changed afterward.
        /// </summary>
        private readonly List<ScheduleRule> rules;
        private readonly List<string> categories;
        private readonly DataGridView grid;

        public ScheduleInfoForm(IEnumerable<ScheduleRule> scheduleRules, IEnumerable<string> libraryCategories)
        {
            // A null sequence becomes an empty list, which LoadRows turns into the placeholder
            // row. Sort keys are the first parsed day (Sunday first), then StartHour, then
            // EndHour. Example: rules with days "2" 10-12, "friday" 6-8 and "1" 14-18 sort as
            // Monday, Tuesday, Friday. A blank day string sorts as Sunday, since its day list
            // starts with Sunday.
            rules = scheduleRules == null
                ? new List<ScheduleRule>()
                : scheduleRules.OrderBy(rule => DaySort(rule)).ThenBy(rule => rule.StartHour).ThenBy(rule => rule.EndHour).ToList();
            // Used only for the text of the placeholder row.
            categories = libraryCategories == null ? new List<string>() : libraryCategories.ToList();

            Text = "SCHEDULE INFO";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(860, 560);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 3;
            layout.ColumnCount = 1;
            layout.Padding = new Padding(12, 12, 12, 12);
            layout.BackColor = Theme.Window;
            // A fixed 42-pixel header, a grid taking the remaining height, and a 52-pixel button
            // row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            Controls.Add(layout);

            Label header = new Label();
            header.Text = "PROGRAMMED MUSIC CLOCKS";
            header.Dock = DockStyle.Fill;
            header.ForeColor = Color.Gold;
            header.BackColor = Theme.Header;
            header.TextAlign = ContentAlignment.MiddleLeft;
            header.Padding = new Padding(10, 0, 0, 0);
            header.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            layout.Controls.Add(header, 0, 0);

            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            Theme.ApplyGrid(grid);
            grid.Columns.Add("Day", "DAY");
            grid.Columns.Add("Time", "TIME");
            grid.Columns.Add("Categories", "FOLDERS / CATEGORIES");
            grid.Columns.Add("Name", "NAME");
            // The weights total 100, so when the columns fill the grid width, the folder column
            // gets the largest share.
            grid.Columns[0].FillWeight = 18;
            grid.Columns[1].FillWeight = 20;
            grid.Columns[2].FillWeight = 44;
            grid.Columns[3].FillWeight = 18;
            layout.Controls.Add(grid, 0, 1);

            Button ok = new Button();
            ok.Text = "OK";
            ok.Dock = DockStyle.Right;
            ok.Width = 120;
            ok.Margin = new Padding(4, 10, 4, 4);
            ok.BackColor = Theme.Accent;
            ok.ForeColor = Color.White;
            ok.FlatStyle = FlatStyle.Flat;
            ok.Font = Theme.SectionFont;
            // Only closes the window. The form exposes no result property.
            ok.Click += (sender, args) => Close();
            layout.Controls.Add(ok, 0, 2);

            // Runs after the grid and its columns exist. LoadRows clears the rows first, so
            // calling it again would not duplicate them.
            LoadRows();
        }

        private void LoadRows()
        {
            grid.Rows.Clear();
            // With no rules, the single row lists every category joined by ", ", or "ALL" if there
            // are none.
            if (rules.Count == 0)
            {
                string categoryText = categories.Count == 0 ? "ALL" : string.Join(", ", categories.ToArray());
                // Values fill the DAY, TIME, FOLDERS / CATEGORIES and NAME columns by position.
                int row = grid.Rows.Add("ALL", "NO SCHEDULE", categoryText, string.Empty);
                grid.Rows[row].DefaultCellStyle.ForeColor = Theme.Muted;
                return;
            }

            foreach (ScheduleRule rule in rules)
            {
                int index = grid.Rows.Add(FormatDays(rule), FormatHourRange(rule), CleanPattern(rule.CategoryPattern), rule.Name);
                // Tag keeps the source rule on its row. The placeholder row has no Tag.
                grid.Rows[index].Tag = rule;
            }
        }

        /// <summary>
        /// Clamps for display only: start to 0-23 and end to 0-24. Example: StartHour 25 and
        /// EndHour 30 give "23:00 - 24:00"; StartHour -3 and EndHour 7 give "00:00 - 07:00".
        /// </summary>
        private static string FormatHourRange(ScheduleRule rule)
        {
            int start = Math.Max(0, Math.Min(23, rule.StartHour));
            int end = Math.Max(0, Math.Min(24, rule.EndHour));
            return start.ToString("00") + ":00 - " + end.ToString("00") + ":00";
        }

        /// <summary>
        /// A null rule or a blank day string shows "ALL" rather than seven day names.
        /// </summary>
        private static string FormatDays(ScheduleRule rule)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.DaysOfWeek))
            {
                return "ALL";
            }
            // Days appear in the order they were written, not in week order: "friday, 1" gives
            // "FRIDAY, MONDAY".
            List<string> days = DaysForRule(rule).Select(day => day.ToString().ToUpperInvariant()).ToList();
            // If no token parses, this also shows "ALL". Example: "1, friday" gives "MONDAY, FRIDAY".
            return days.Count == 0 ? "ALL" : string.Join(", ", days.ToArray());
        }

        /// <summary>
        /// Maps the first parsed day to 0-6, with Sunday as 0. If no token parses, FirstOrDefault
        /// returns default(DayOfWeek), which is Sunday, so such rules sort together with Sunday
        /// rules.
        /// </summary>
        private static int DaySort(ScheduleRule rule)
        {
            DayOfWeek first = DaysForRule(rule).FirstOrDefault();
            switch (first)
            {
                case DayOfWeek.Sunday: return 0;
                case DayOfWeek.Monday: return 1;
                case DayOfWeek.Tuesday: return 2;
                case DayOfWeek.Wednesday: return 3;
                case DayOfWeek.Thursday: return 4;
                case DayOfWeek.Friday: return 5;
                case DayOfWeek.Saturday: return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// Returns all seven days for a null rule or a blank string. Otherwise it reads each
        /// comma-separated token as a number from 0 to 6 (0 = Sunday) or as a day name in any case,
        /// and skips tokens that match neither.
        /// </summary>
        private static IEnumerable<DayOfWeek> DaysForRule(ScheduleRule rule)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.DaysOfWeek))
            {
                return new[]
                {
                    DayOfWeek.Sunday,
                    DayOfWeek.Monday,
                    DayOfWeek.Tuesday,
                    DayOfWeek.Wednesday,
                    DayOfWeek.Thursday,
                    DayOfWeek.Friday,
                    DayOfWeek.Saturday
                };
            }

            List<DayOfWeek> days = new List<DayOfWeek>();
            // RemoveEmptyEntries drops empty tokens, as in "1,,3". Whitespace-only tokens still
            // reach the parsers and fail both checks.
            string[] parts = rule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int value;
                // The number is checked against the defined days, so "7" fails here.
                if (int.TryParse(part.Trim(), out value) && Enum.IsDefined(typeof(DayOfWeek), value))
                {
                    days.Add((DayOfWeek)value);
                    continue;
                }

                DayOfWeek parsed;
                // Enum.TryParse also accepts numeric text and undefined values, so "7" parses here
                // too. The second IsDefined check is what finally drops it.
                if (Enum.TryParse(part.Trim(), true, out parsed) && Enum.IsDefined(typeof(DayOfWeek), parsed))
                {
                    days.Add(parsed);
                }
            }
            // Duplicates collapse, so "1, monday" yields a single Monday.
            return days.Distinct().ToList();
        }

        /// <summary>
        /// Formats a comma list for display by trimming each entry and dropping empty ones.
        /// Example: " pop ,, rock " gives "pop, rock". Null, blank or all-empty input gives "ALL".
        /// </summary>
        private static string CleanPattern(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return "ALL";
            }

            string[] parts = pattern.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> cleaned = parts.Select(part => part.Trim()).Where(part => !String.IsNullOrWhiteSpace(part)).ToList();
            return cleaned.Count == 0 ? "ALL" : string.Join(", ", cleaned.ToArray());
        }
    }

    /// <summary>
    /// Simple modal song editor. On OK, Song holds the edited values.
    /// </summary>
    public sealed class SongEditorForm : Form
    {
        /// <summary>
        /// Id written into the saved Song: the edited song's Id, or nextId for a new song. It is
        /// fixed at construction.
        /// </summary>
        private readonly int songId;
        private TextBox txtArtist;
        private TextBox txtTitle;
        private ComboBox cmbCategory;
        private ComboBox cmbRotation;
        private NumericUpDown numYear;
        private NumericUpDown numBpm;
        private TextBox txtDuration;
        private TextBox txtFileName;

        /// <summary>
        /// Starts as the song passed in, or null for a new one. SaveClick replaces it with a new
        /// Song object only when validation passes, so after Cancel it still holds the original
        /// reference. The passed-in song is never modified.
        /// </summary>
        public Song Song { get; private set; }

        public SongEditorForm(Song song, int nextId)
        {
            songId = (song == null ? nextId : song.Id);
            Song = song;

            Text = (song == null ? "New Song" : "Edit Song");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 385);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            // BuildLayout must run first, because LoadSong writes into the controls it creates.
            BuildLayout();
            LoadSong(song);
        }

        private void BuildLayout()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 2;
            // Eight field rows (0-7) plus the button row at 8. Each AddLabel call appends a
            // 38-pixel row style; the button row gets no style of its own.
            table.RowCount = 9;
            table.Padding = new Padding(16);
            table.BackColor = Theme.Window;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(table);

            txtArtist = AddText(table, "Artist", 0);
            txtTitle = AddText(table, "Title", 1);
            cmbCategory = AddCombo(table, "Category", 2, RadioCategories.All);
            cmbRotation = AddCombo(table, "Rotation", 3, new[] { "A", "B", "C", "Jingle" });
            numYear = AddNumber(table, "Year", 4, 1960, 2100);
            numBpm = AddNumber(table, "BPM", 5, 0, 240);
            txtDuration = AddText(table, "Duration", 6);
            txtFileName = AddText(table, "File Name", 7);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // Right-to-left flow puts SAVE, added first, at the far right, with CANCEL to its
            // left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.BackColor = Theme.Window;
            Button save = CreateButton("SAVE", Theme.AccentGreen);
            save.Click += SaveClick;
            Button cancel = CreateButton("CANCEL", Theme.Danger);
            // Setting DialogResult closes the modal form and leaves Song as it was.
            cancel.Click += (sender, args) => DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 1, 8);
        }

        private TextBox AddText(TableLayoutPanel table, string labelText, int row)
        {
            AddLabel(table, labelText, row);
            TextBox box = new TextBox();
            box.Dock = DockStyle.Fill;
            box.BackColor = Theme.PanelAlt;
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            table.Controls.Add(box, 1, row);
            return box;
        }

        /// <summary>
        /// Internal static and uses no instance state, so other classes in the assembly can call
        /// it.
        /// </summary>
        internal static ComboBox AddCombo(TableLayoutPanel table, string labelText, int row, string[] values)
        {
            AddLabel(table, labelText, row);
            ComboBox combo = new ComboBox();
            combo.Dock = DockStyle.Fill;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.BackColor = Theme.PanelAlt;
            combo.ForeColor = Theme.Text;
            combo.Items.AddRange(values);
            table.Controls.Add(combo, 1, row);
            return combo;
        }

        /// <summary>
        /// Minimum and Maximum bound the value. Assigning a value outside them throws, which is why
        /// LoadSong clamps before assigning.
        /// </summary>
        private NumericUpDown AddNumber(TableLayoutPanel table, string labelText, int row, int minimum, int maximum)
        {
            AddLabel(table, labelText, row);
            NumericUpDown numberBox = new NumericUpDown();
            numberBox.Dock = DockStyle.Left;
            numberBox.Width = 110;
            numberBox.Minimum = minimum;
            numberBox.Maximum = maximum;
            numberBox.BackColor = Theme.PanelAlt;
            numberBox.ForeColor = Theme.Text;
            table.Controls.Add(numberBox, 1, row);
            return numberBox;
        }

        internal static void AddLabel(TableLayoutPanel table, string text, int row)
        {
            // Each call appends one row style, so styles line up with rows only when fields are
            // added in row order starting at 0.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.ForeColor = Theme.Muted;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = Theme.SectionFont;
            table.Controls.Add(label, 0, row);
        }

        internal static Button CreateButton(string text, Color color)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = 86;
            button.Height = 32;
            button.Margin = new Padding(6);
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.Font = Theme.SectionFont;
            return button;
        }

        /// <summary>
        /// Defaults come first: the first category and rotation, the current year, 100 BPM and
        /// "03:30". An existing song then overwrites them, while a new song keeps them, with
        /// artist, title and file name left empty.
        /// </summary>
        private void LoadSong(Song song)
        {
            cmbCategory.SelectedIndex = 0;
            cmbRotation.SelectedIndex = 0;
            numYear.Value = DateTime.Now.Year;
            numBpm.Value = 100;
            txtDuration.Text = "03:30";
            if (song == null) return;

            txtArtist.Text = song.Artist;
            txtTitle.Text = song.Title;
            cmbCategory.SelectedItem = song.Category;
            cmbRotation.SelectedItem = song.Rotation;
            // Clamped because assigning outside the range throws. A Year of 1955 shows as 1960 and
            // a BPM of 300 as 240, and saving writes these clamped values back.
            numYear.Value = Math.Max(numYear.Minimum, Math.Min(numYear.Maximum, song.Year));
            numBpm.Value = Math.Max(numBpm.Minimum, Math.Min(numBpm.Maximum, song.BPM));
            txtDuration.Text = song.Duration;
            txtFileName.Text = song.FileName;
        }

        /// <summary>
        /// Only Artist and Title are required, checked after trimming. Duration and File Name are
        /// saved trimmed, with no format check. On failure DialogResult stays unset, so the dialog
        /// stays open.
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            if (txtArtist.Text.Trim().Length == 0 || txtTitle.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Artist and Title are required.", "Song", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Song = new Song();
            Song.Id = songId;
            Song.Artist = txtArtist.Text.Trim();
            Song.Title = txtTitle.Text.Trim();
            // Reads the combo's displayed text, which is the selected item, since the list does
            // not allow free typing.
            Song.Category = cmbCategory.Text;
            Song.Rotation = cmbRotation.Text;
            Song.Year = (int)numYear.Value;
            Song.BPM = (int)numBpm.Value;
            Song.Duration = txtDuration.Text.Trim();
            Song.FileName = txtFileName.Text.Trim();
            // Setting DialogResult to OK closes the modal dialog; the caller then reads the new
            // Song.
            DialogResult = DialogResult.OK;
        }
    }
}
