/*
 * A modal editor edits spot schedule rows through a DataGridView. The constructor copies the spot
 * pool and the schedule rows. It binds the row copies through a BindingSource to columns whose
 * names match SpotScheduleItem properties. It also adds bottom controls whose changes spread to
 * every row: the default minute (a multiple of 4), the deck wait (0 or 1) and the cancel checkbox
 * (UseCount). A loading flag keeps those handlers quiet while LoadBottomControls seeds them from
 * the first row. SAVE ends any edit and returns the spot copies and the bound row list through
 * Spots and Schedules; CANCEL closes without setting them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    public partial class SpotSchedulerForm : Form
    {
        /// <summary>
        /// This copy of the caller's spots is returned as Spots when saving; here it is only
        /// counted for the note label.
        /// </summary>
        private readonly List<SpotItem> spotPool;
        /// <summary>
        /// The grid is bound to this list through gridSource. ADD 1, REMOVE and the bottom controls
        /// change it directly, and SAVE returns this same list as Schedules.
        /// </summary>
        private List<SpotScheduleItem> scheduleRows;
        private readonly DataGridView grid;
        private readonly BindingSource gridSource = new BindingSource();
        private readonly ComboBox defaultMinuteBox;
        private readonly ComboBox nowPlayingWaitModeBox;
        private readonly CheckBox cancelIfNextTrackWouldStartBox;
        /// <summary>
        /// This is set while LoadBottomControls seeds the bottom controls. The change handlers and
        /// Grid_RowsAdded return early while it is set, so seeding does not overwrite every row.
        /// </summary>
        private bool loading;

        public SpotSchedulerForm(List<SpotItem> spotPool, List<SpotScheduleItem> schedules)
        {
            // CloneSpots accepts null and skips null entries, so spotPool always holds a list.
            this.spotPool = CloneSpots(spotPool);
            scheduleRows = new List<SpotScheduleItem>();
            // Schedule rows are copied field by field, so cancelling leaves the caller's rows
            // unchanged, and null rows are skipped. A new SpotScheduleItem field must be added here
            // too.
            foreach (SpotScheduleItem row in schedules ?? new List<SpotScheduleItem>())
            {
                if (row == null)
                {
                    continue;
                }

                SpotScheduleItem copy = new SpotScheduleItem();
                copy.Id = row.Id;
                copy.SpotId = row.SpotId;
                copy.SpotTitle = row.SpotTitle;
                copy.PlayOrder = row.PlayOrder;
                copy.StartDate = row.StartDate;
                copy.EndDate = row.EndDate;
                copy.LastQueuedDate = row.LastQueuedDate;
                copy.Enabled = row.Enabled;
                copy.Day = row.Day;
                copy.Hour = row.Hour;
                copy.Minute = row.Minute;
                copy.Repeat = row.Repeat;
                copy.File1 = row.File1;
                copy.File2 = row.File2;
                copy.SpotCategory = row.SpotCategory;
                copy.PackId = row.PackId;
                copy.PickMode = row.PickMode;
                copy.MinDisplayTotalSeconds = row.MinDisplayTotalSeconds;
                copy.ExpectedSpotCount = row.ExpectedSpotCount;
                copy.ReverseMode = row.ReverseMode;
                copy.CheckEveryMinute = row.CheckEveryMinute;
                copy.PanelSlot = row.PanelSlot;
                copy.HardBreak = row.HardBreak;
                copy.UseCount = row.UseCount;
                copy.RunCount = row.RunCount;
                copy.InternalCount = row.InternalCount;
                copy.Retry = row.Retry;
                copy.Visual = row.Visual;
                copy.Date = row.Date;
                copy.KP = row.KP;
                copy.ExID = row.ExID;
                copy.Vol = row.Vol;
                copy.NowPlaying = row.NowPlaying;
                copy.LoopExact = row.LoopExact;
                copy.PriID = row.PriID;
                copy.Random = row.Random;
                copy.PlayNow = row.PlayNow;
                copy.CheckOnMinute = row.CheckOnMinute;
                copy.Count = row.Count;
                scheduleRows.Add(copy);
            }

            Text = "Spot Scheduler ROT 2.beta";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1040;
            Height = 560;
            MinimumSize = new Size(920, 420);
            BackColor = Color.Black;
            ForeColor = Color.White;
            Font = new Font("Microsoft Sans Serif", 7.5f, FontStyle.Regular);

            // The starting picks are 0 minutes and deck wait 1; LoadBottomControls then replaces
            // them with values from the first row.
            defaultMinuteBox = ComboMinute("0");
            nowPlayingWaitModeBox = ComboYesNo("1");
            // This checkbox writes UseCount on every row. Because it is added after the grid and
            // before the button panel, docking puts it just above the buttons.
            cancelIfNextTrackWouldStartBox = new CheckBox();
            cancelIfNextTrackWouldStartBox.Text = "CANCEL PROGRAM SPOT BREAK IF NIGHT LEAGUE FUTBOLL MUST START";
            cancelIfNextTrackWouldStartBox.Dock = DockStyle.Bottom;
            cancelIfNextTrackWouldStartBox.Height = 28;
            cancelIfNextTrackWouldStartBox.BackColor = Color.Black;
            cancelIfNextTrackWouldStartBox.ForeColor = Color.FromArgb(255, 180, 0);
            cancelIfNextTrackWouldStartBox.Padding = new Padding(6, 0, 0, 0);
            cancelIfNextTrackWouldStartBox.Font = new Font("Microsoft Sans Serif", 7.75f, FontStyle.Regular);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 38;
            top.BackColor = Color.Black;

            Label note = new Label();
            // The spot count is read once here, so the label shows the size of the copied pool.
            note.Text = "Day 0-6 only   |   Random uses adjacent pair   |   " + this.spotPool.Count + " spot files";
            note.Dock = DockStyle.Left;
            note.Width = 760;
            note.Padding = new Padding(10, 10, 0, 0);
            note.ForeColor = Color.FromArgb(170, 170, 170);
            note.Font = new Font("Microsoft Sans Serif", 8.0f, FontStyle.Regular);

            Label defaultLabel = new Label();
            defaultLabel.Text = "DEFAULT MIN";
            defaultLabel.Dock = DockStyle.Right;
            defaultLabel.Width = 95;
            defaultLabel.Padding = new Padding(0, 10, 6, 0);
            defaultLabel.TextAlign = ContentAlignment.MiddleRight;
            defaultLabel.ForeColor = Color.FromArgb(170, 170, 170);

            top.Controls.Add(note);
            top.Controls.Add(defaultLabel);

            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.BackColor = Color.Black;
            grid.ForeColor = Color.White;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // A new-row placeholder is shown at the end of the grid. REMOVE ignores it, and
            // Grid_RowsAdded touches only indexes that exist in scheduleRows.
            grid.AllowUserToAddRows = true;
            grid.AllowUserToResizeColumns = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            ConfigureGridStyle(grid.DefaultCellStyle);
            // With automatic columns off, only the columns added below appear, each bound to the
            // property named by its DataPropertyName.
            grid.AutoGenerateColumns = false;
            grid.RowTemplate.MinimumHeight = ScaleY(20);
            grid.RowTemplate.Height = ScaleY(20);

            // Each name is also used as the DataPropertyName, so it must match a SpotScheduleItem
            // property for the column to show and edit that value.
            AddCheckColumn("Enabled", "EN");
            AddFillTextColumn("Day", "DAY", false, 9, 78);
            AddFillTextColumn("Hour", "HH", false, 5, 54);
            AddFillTextColumn("Minute", "MM", false, 9, 62);
            AddCheckColumn("Random", "RANDOM");
            AddCheckColumn("HardBreak", "HARD");
            AddCheckColumn("PlayNow", "PLAY NOW");
            AddFillTextColumn("File1", "FILE 1", false, 20, 160);
            AddFillTextColumn("File2", "FILE 2", false, 20, 160);
            AddCheckColumn("CheckOnMinute", "CHK MIN");
            AddCheckColumn("ReverseMode", "REVERSE");
            // Convert is an unbound button column that shows "R" in every row.
            AddButtonColumn("Convert", "", 34);
            AddTextColumn("Count", "ARA REKLAM SUPLARI", false);
            AddCheckColumn("LoopExact", "LOOP2");

            // A plain List raises no change events, so rows added or removed directly in
            // scheduleRows do not reach the grid by themselves.
            gridSource.DataSource = scheduleRows;
            grid.DataSource = gridSource;
            grid.DataError += Grid_DataError;
            grid.RowsAdded += Grid_RowsAdded;
            // The handlers are attached after binding; DataError, RowsAdded and dirty-state
            // changes are handled by the methods below.
            grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            SetAllColumnNoSort();

            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 42;
            buttons.BackColor = Color.Black;

            Button add = new Button();
            add.Text = "ADD 1";
            add.Width = 74;
            add.Height = 28;
            add.Left = 10;
            add.Top = 7;
            add.BackColor = Color.Black;
            add.ForeColor = Color.White;
            add.FlatStyle = FlatStyle.Flat;
            add.FlatAppearance.BorderColor = Color.FromArgb(75, 75, 75);
            add.Click += delegate
            {
                // A row from CreateDefaultRow is appended and the grid refreshed; the current cell
                // then moves to column 1, the DAY column, of the grid's last row.
                scheduleRows.Add(CreateDefaultRow());
                RefreshScheduleGrid();
                grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[1];
            };

            Button remove = new Button();
            remove.Text = "REMOVE";
            remove.Width = 82;
            remove.Height = 28;
            remove.Left = 90;
            remove.Top = 7;
            remove.BackColor = Color.Black;
            remove.ForeColor = Color.White;
            remove.FlatStyle = FlatStyle.Flat;
            remove.FlatAppearance.BorderColor = Color.FromArgb(75, 75, 75);
            remove.Click += delegate
            {
                // The placeholder row has no list entry, so only real rows are removed. The grid
                // row index equals the list index because sorting is off for every column.
                if (grid.CurrentRow != null && !grid.CurrentRow.IsNewRow)
                {
                    scheduleRows.RemoveAt(grid.CurrentRow.Index);
                    RefreshScheduleGrid();
                }
            };

            Label repeatLabel = new Label();
            repeatLabel.Text = "REPEAT 1-10";
            repeatLabel.Left = 188;
            repeatLabel.Top = 12;
            repeatLabel.Width = 80;
            repeatLabel.ForeColor = Color.FromArgb(170, 170, 170);

            Label nowLabel = new Label();
            nowLabel.Text = "DECK WAIT";
            nowLabel.Left = 316;
            nowLabel.Top = 12;
            nowLabel.Width = 85;
            nowLabel.ForeColor = Color.FromArgb(170, 170, 170);

            defaultMinuteBox.Left = 700;
            defaultMinuteBox.Top = 7;
            defaultMinuteBox.Width = 100;
            // A new default minute overwrites Minute on every row. The loading flag keeps
            // LoadBottomControls from triggering this.
            defaultMinuteBox.SelectedIndexChanged += delegate
            {
                if (loading)
                {
                    return;
                }

                // The picked text passes through AsMinute, so picking "12" stores "12" in every
                // row's Minute, and the grid is refreshed to show it.
                string value = AsMinute(defaultMinuteBox.Text);
                foreach (SpotScheduleItem row in scheduleRows)
                {
                    row.Minute = value;
                }
                RefreshScheduleGrid();
            };

            nowPlayingWaitModeBox.Left = 410;
            nowPlayingWaitModeBox.Top = 7;
            nowPlayingWaitModeBox.Width = 120;
            // A new deck wait, like a new cancel choice below, overwrites it on every row.
            nowPlayingWaitModeBox.SelectedIndexChanged += delegate
            {
                if (loading)
                {
                    return;
                }

                // No grid column shows NowPlaying or UseCount, so this handler and the next one
                // change the rows without refreshing the grid.
                foreach (SpotScheduleItem row in scheduleRows)
                {
                    row.NowPlaying = AsZeroOne(nowPlayingWaitModeBox.Text);
                }
            };

            cancelIfNextTrackWouldStartBox.CheckedChanged += delegate
            {
                if (loading)
                {
                    return;
                }

                foreach (SpotScheduleItem row in scheduleRows)
                {
                    // UseCount is stored as the string "1" or "0", which IsOn reads back when the
                    // form is opened again.
                    row.UseCount = cancelIfNextTrackWouldStartBox.Checked ? "1" : "0";
                }
            };

            Button save = new Button();
            save.Text = "SAVE";
            save.Width = 96;
            save.Height = 28;
            save.Left = 808;
            save.Top = 7;
            save.BackColor = Color.Black;
            save.ForeColor = Color.FromArgb(255, 180, 0);
            save.FlatStyle = FlatStyle.Flat;
            save.FlatAppearance.BorderColor = Color.FromArgb(255, 180, 0);
            save.Click += delegate
            {
                // EndEdit commits a cell still being edited into its bound row before the list is
                // returned.
                grid.EndEdit();
                ReverseModeBox.Items.Clear();
                ReverseModeBox.Items.Add(ReverseModeBox.Items.Count.ToString());
                ReverseModeBox.SelectedIndex = 0;
                // Spots is the copy made in the constructor, and Schedules is the list the grid is
                // bound to.
                Spots = this.spotPool;
                Schedules = BuildSchedulesFromGrid();
                DialogResult = DialogResult.OK;
                Close();
            };

            Button cancel = new Button();
            cancel.Text = "CANCEL";
            cancel.Width = 96;
            cancel.Height = 28;
            cancel.Left = 912;
            cancel.Top = 7;
            cancel.BackColor = Color.Black;
            cancel.ForeColor = Color.White;
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Color.FromArgb(75, 75, 75);
            // Close without a DialogResult gives Cancel to ShowDialog, and Spots and Schedules
            // stay null.
            cancel.Click += delegate { Close(); };

            buttons.Controls.Add(add);
            buttons.Controls.Add(remove);
            buttons.Controls.Add(repeatLabel);
            buttons.Controls.Add(nowLabel);
            buttons.Controls.Add(defaultMinuteBox);
            buttons.Controls.Add(nowPlayingWaitModeBox);
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);

            // Docking runs in reverse order of addition: top, then buttons, then the checkbox
            // above them, and the grid fills the rest.
            Controls.Add(grid);
            Controls.Add(cancelIfNextTrackWouldStartBox);
            Controls.Add(buttons);
            Controls.Add(top);

            // The handlers are already attached at this point, so the loading flag inside
            // LoadBottomControls is what keeps the first row's values from being written to every
            // row.
            LoadBottomControls();
            RefreshScheduleGrid();
        }

        public List<SpotItem> Spots { get; private set; }

        public List<SpotScheduleItem> Schedules { get; private set; }

        /// <summary>
        /// This copies field by field, accepts a null source and skips null entries. A field added
        /// to SpotItem must also be copied here, or it is lost when the caller adopts Spots after
        /// saving.
        /// </summary>
        private static List<SpotItem> CloneSpots(List<SpotItem> source)
        {
            List<SpotItem> clone = new List<SpotItem>();
            foreach (SpotItem spot in source ?? new List<SpotItem>())
            {
                if (spot == null)
                {
                    continue;
                }

                SpotItem copy = new SpotItem();
                copy.Id = spot.Id;
                copy.Client = spot.Client;
                copy.Title = spot.Title;
                copy.Active = spot.Active;
                copy.Position = spot.Position;
                copy.Enabled = spot.Enabled;
                copy.Day = spot.Day;
                copy.Hour = spot.Hour;
                copy.Minute = spot.Minute;
                copy.FileName = spot.FileName;
                copy.Duration = spot.Duration;
                copy.Notes = spot.Notes;
                copy.Checked = spot.Checked;
                clone.Add(copy);
            }
            return clone;
        }

        /// <summary>
        /// The three bottom controls are seeded from the first row only. Minute goes through
        /// AsMinute so it equals a combo item; a stored "10" selects "8". NowPlaying and UseCount
        /// go through the IsOn rules, so "yes" or "2" count as on. With no rows, the values 0, 1
        /// and unchecked are used.
        /// </summary>
        private void LoadBottomControls()
        {
            loading = true;
            defaultMinuteBox.SelectedItem = scheduleRows.Count > 0 ? AsMinute(scheduleRows[0].Minute) : "0";
            nowPlayingWaitModeBox.SelectedItem = scheduleRows.Count > 0 ? AsZeroOne(scheduleRows[0].NowPlaying) : "1";
            cancelIfNextTrackWouldStartBox.Checked = scheduleRows.Count > 0 && IsOn(AsScheduleText(scheduleRows[0].UseCount));
            loading = false;
        }

        /// <summary>
        /// The bound list itself is returned: data binding has already written the grid's edits
        /// into scheduleRows, and the SAVE handler's EndEdit commits the last one.
        /// </summary>
        private List<SpotScheduleItem> BuildSchedulesFromGrid()
        {
            return scheduleRows;
        }

        /// <summary>
        /// ApplyDefaultValues runs on the list entries behind the added grid rows. The check i &lt;
        /// scheduleRows.Count skips indexes with no list entry; with 3 real rows plus the
        /// placeholder, an event for index 3 changes nothing.
        /// </summary>
        private void Grid_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            if (loading)
            {
                return;
            }
            for (int i = e.RowIndex; i < e.RowIndex + e.RowCount && i < scheduleRows.Count; i++)
            {
                ApplyDefaultValues(scheduleRows[i]);
            }
            RefreshScheduleGrid();
        }

        private void Grid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Check box clicks are committed at once, so the bound property changes immediately
            // instead of when the cell loses focus.
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void Grid_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Conversion errors from cell input are marked as not to be thrown, so the grid does
            // not raise them as exceptions.
            e.ThrowException = false;
        }

        private void AddCheckColumn(string name, string header)
        {
            DataGridViewCheckBoxColumn column = new DataGridViewCheckBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.DataPropertyName = name;
            // ColumnHeader sizing makes each check column just as wide as its header text.
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.White;
            grid.Columns.Add(column);
        }

        private void AddTextColumn(string name, string header, bool readOnly)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.DataPropertyName = name;
            column.ReadOnly = readOnly;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.White;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// FillWeight sets a column's share of the spare width among the fill columns; FILE 1 at 20
        /// gets four times the share of HH at 5, and never drops below minWidth.
        /// </summary>
        private void AddFillTextColumn(string name, string header, bool readOnly, float fill, int minWidth)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.DataPropertyName = name;
            column.ReadOnly = readOnly;
            column.FillWeight = fill;
            column.MinimumWidth = ScaleX(minWidth);
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.White;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// The width is fixed with no auto-sizing, and every cell shows the column text "R" as its
        /// button label.
        /// </summary>
        private void AddButtonColumn(string name, string header, int width)
        {
            DataGridViewButtonColumn column = new DataGridViewButtonColumn();
            column.Name = name;
            column.HeaderText = header;
            column.Width = ScaleX(width);
            column.MinimumWidth = ScaleX(width);
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            column.Text = "R";
            column.UseColumnTextForButtonValue = true;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.FromArgb(255, 180, 0);
            grid.Columns.Add(column);
        }

        /// <summary>
        /// ScaleX and ScaleY return their input unchanged, so all sizes are in raw pixels.
        /// </summary>
        private int ScaleX(int value)
        {
            return value;
        }

        private int ScaleY(int value)
        {
            return value;
        }

        /// <summary>
        /// The items are 0, 4, 8 and so on up to 60, sixteen in all. The selection passes through
        /// AsMinute, so any starting value lands on an existing item.
        /// </summary>
        private ComboBox ComboMinute(string selected)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = Color.Black;
            box.ForeColor = Color.White;
            box.FlatStyle = FlatStyle.Flat;
            box.Font = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Regular);
            for (int i = 0; i <= 15; i++)
            {
                box.Items.Add((i * 4).ToString());
            }
            box.SelectedItem = AsMinute(selected);
            return box;
        }

        /// <summary>
        /// The items are "1" then "0", and the selection is normalised through AsZeroOne so it
        /// always equals one of them.
        /// </summary>
        private ComboBox ComboYesNo(string selected)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = Color.Black;
            box.ForeColor = Color.White;
            box.FlatStyle = FlatStyle.Flat;
            box.Font = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Regular);
            box.Items.Add("1");
            box.Items.Add("0");
            box.SelectedItem = AsZeroOne(selected);
            return box;
        }

        /// <summary>
        /// Text that fails to parse gives 0. The number is rounded toward zero to a multiple of 4
        /// by integer division and clamped to 0-60. So "13" gives "12", "59" gives "56", "70" gives
        /// "60", "-5" gives -4 and then "0", and "x" gives "0".
        /// </summary>
        private static string AsMinute(object value)
        {
            string text = Convert.ToString(value);
            int minute = 0;
            int.TryParse(text, out minute);
            minute = ((minute / 4) * 4);
            if (minute < 0) minute = 0;
            if (minute > 60) minute = 60;
            return minute.ToString();
        }

        private static string AsZeroOne(object value)
        {
            return IsOn(value) ? "1" : "0";
        }

        /// <summary>
        /// Null becomes an empty string; any other value becomes its trimmed text.
        /// </summary>
        private static string AsScheduleText(object value)
        {
            return value == null ? String.Empty : value.ToString().Trim();
        }

        /// <summary>
        /// Case is ignored after trimming. "1", "yes", "y", "on", "true", "x" and any positive
        /// integer such as "5" count as on; "0", "-1", "", "no" and null count as off.
        /// </summary>
        private static bool IsOn(object value)
        {
            string text = AsScheduleText(value).ToUpperInvariant();
            int number;
            return text == "1" || text == "YES" || text == "Y" || text == "ON" || text == "TRUE" || text == "X" || (Int32.TryParse(text, out number) && number > 0);
        }
    }
}
