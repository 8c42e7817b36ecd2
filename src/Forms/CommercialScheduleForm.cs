/*
 * The COMMERCIAL window: a grid of spot schedules, an input row for adding one, and buttons to
 * remove schedules, play them now, or switch the spot mode. Adding and removing change the
 * caller's list directly. RefreshSchedules then rebuilds every grid row from that list and tags
 * each row with its schedule, so selected rows map back to objects. SpotMode follows the two radio
 * buttons. PLAY NOW and CLOSE both simply close the window, and PLAY NOW records the selected
 * schedules first. Nothing is saved here; the caller acts on the list and the properties
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    /// <summary>
    /// The COMMERCIAL dialog. It edits the spot schedule list it is given in place; the caller
    /// reads only SpotMode, PlayNowRequested and PlayNowSchedules, however the dialog closed.
    /// </summary>
    public sealed class CommercialScheduleForm : Form
    {
        /// <summary>
        /// These are the two mode strings exchanged with the caller; any other incoming value is
        /// treated as AFTER_SONG.
        /// </summary>
        private const string ModeAfterSong = "AFTER_SONG";
        private const string ModeExactTime = "EXACT_TIME";

        private readonly List<SpotItem> spots;
        private readonly List<SpotScheduleItem> schedules;
        private DataGridView scheduleGrid;
        private ComboBox spotBox;
        private TextBox timeBox;
        private TextBox daysBox;
        private ComboBox orderBox;
        private RadioButton afterSongButton;
        private RadioButton exactTimeButton;

        public CommercialScheduleForm(List<SpotItem> spots, List<SpotScheduleItem> spotSchedules, string spotMode)
        {
            // A null spot list becomes empty so the SPOT combo can still be built. The schedule
            // list is stored by reference, so every ADD and REMOVE changes the caller's own list.
            this.spots = spots ?? new List<SpotItem>();
            schedules = spotSchedules;
            // The comparison ignores case: "exact_time" becomes EXACT_TIME, while null, blank or
            // any other text becomes AFTER_SONG.
            SpotMode = string.Equals(spotMode, ModeExactTime, StringComparison.OrdinalIgnoreCase) ? ModeExactTime : ModeAfterSong;
            PlayNowSchedules = new List<SpotScheduleItem>();

            Text = "COMMERCIAL";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 560);
            MinimumSize = new Size(760, 420);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            BuildLayout();
            RefreshSchedules();
            // The grid selects its first row when it is first shown; nothing is selected until the
            // user picks rows.
            Shown += delegate { scheduleGrid.ClearSelection(); };
        }

        /// <summary>
        /// "AFTER_SONG" or "EXACT_TIME".
        /// </summary>
        public string SpotMode { get; private set; }

        public bool PlayNowRequested { get; private set; }

        public List<SpotScheduleItem> PlayNowSchedules { get; private set; }

        private void BuildLayout()
        {
            // Theme.ApplyGrid makes the grid read-only with full-row selection, so selecting whole
            // rows is the only thing the user can do in it.
            scheduleGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(scheduleGrid);
            scheduleGrid.Columns.Add("Active", "ACTIVE");
            scheduleGrid.Columns.Add("Time", "TIME");
            scheduleGrid.Columns.Add("Days", "DAYS");
            scheduleGrid.Columns.Add("Spot", "SPOT");
            scheduleGrid.Columns.Add("Order", "ORDER");
            // The widths are relative: in Fill mode the five weights total 100, so SPOT gets 45 %
            // of the width and ACTIVE 10 %.
            scheduleGrid.Columns[0].FillWeight = 10; scheduleGrid.Columns[1].FillWeight = 12; scheduleGrid.Columns[2].FillWeight = 18; scheduleGrid.Columns[3].FillWeight = 45; scheduleGrid.Columns[4].FillWeight = 15;

            var addBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Panel, Padding = new Padding(6, 4, 6, 0), WrapContents = false };
            spotBox = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Title" };
            // Null spots are skipped. The combo holds the SpotItem objects themselves, shown by
            // Title, so AddSchedule can read Id and FileName from the selected item.
            foreach (SpotItem spot in spots.Where(spot => spot != null)) spotBox.Items.Add(spot);
            if (spotBox.Items.Count > 0) spotBox.SelectedIndex = 0;
            // The default is one minute from now, so a quick ADD targets the next minute: at
            // 14:29:40 the box reads 14:30.
            timeBox = new TextBox { Width = 70, Text = DateTime.Now.AddMinutes(1).ToString("HH:mm", CultureInfo.InvariantCulture) };
            daysBox = new TextBox { Width = 110 };
            orderBox = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            orderBox.Items.AddRange(new object[] { "NONE", "FIRST", "SECOND", "THIRD", "FOURTH", "LAST" });
            orderBox.SelectedIndex = 0;
            addBar.Controls.Add(Field("SPOT", spotBox));
            addBar.Controls.Add(Field("TIME HH:mm", timeBox));
            addBar.Controls.Add(Field("DAYS 0-6 (blank = all)", daysBox));
            addBar.Controls.Add(Field("ORDER", orderBox));
            Button add = Button("ADD", AddClick, Theme.AccentGreen, 70);
            Button remove = Button("REMOVE", RemoveClick, Theme.Danger, 90);
            // The two buttons sit level with the inputs, below the captions.
            add.Margin = new Padding(4, 22, 4, 4);
            remove.Margin = new Padding(4, 22, 4, 4);
            addBar.Controls.Add(add);
            addBar.Controls.Add(remove);

            var actionBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, BackColor = Theme.Window, Padding = new Padding(6, 6, 6, 0), WrapContents = false };
            // Checked is set in the initializers, before the handlers below are attached, so the
            // initial state raises no handled CheckedChanged.
            afterSongButton = new RadioButton { Text = "AFTER SONG", Width = 110, Height = 32, ForeColor = Theme.Text, Font = Theme.SectionFont, Checked = SpotMode == ModeAfterSong };
            exactTimeButton = new RadioButton { Text = "EXACT TIME", Width = 110, Height = 32, ForeColor = Theme.Text, Font = Theme.SectionFont, Checked = SpotMode == ModeExactTime };
            // Switching between the radios raises CheckedChanged on both buttons; only the one
            // becoming checked writes SpotMode.
            afterSongButton.CheckedChanged += delegate { if (afterSongButton.Checked) SpotMode = ModeAfterSong; };
            exactTimeButton.CheckedChanged += delegate { if (exactTimeButton.Checked) SpotMode = ModeExactTime; };
            actionBar.Controls.Add(afterSongButton);
            actionBar.Controls.Add(exactTimeButton);
            actionBar.Controls.Add(Button("PLAY NOW", PlayNowClick, Theme.AccentOrange, 100));
            // CLOSE leaves PlayNowRequested false, so the caller picks up only SpotMode and the
            // edited list.
            actionBar.Controls.Add(Button("CLOSE", delegate { Close(); }, Theme.PanelAlt, 90));

            // Docking follows reverse add order: actionBar takes the very bottom, addBar sits
            // above it, and the Fill grid gets the space that is left.
            Controls.Add(scheduleGrid);
            Controls.Add(addBar);
            Controls.Add(actionBar);
        }

        private Control Field(string caption, Control input)
        {
            // The panel is as wide as the wider of its input and its caption text, plus 8 px, so a
            // long caption such as the DAYS one is not clipped. The caption sits on top and the
            // input at Top 26.
            int width = Math.Max(input.Width, TextRenderer.MeasureText(caption, Theme.SectionFont).Width);
            var panel = new Panel { Width = width + 8, Height = 60, BackColor = Theme.Panel };
            panel.Controls.Add(new Label { Text = caption, Left = 0, Top = 4, Width = width, Height = 18, ForeColor = Theme.Muted, Font = Theme.SectionFont });
            input.Left = 0;
            input.Top = 26;
            panel.Controls.Add(input);
            return panel;
        }

        private Button Button(string text, EventHandler click, Color color, int width)
        {
            Button button = SongEditorForm.CreateButton(text, color);
            button.Width = width;
            button.Margin = new Padding(4);
            button.Click += click;
            return button;
        }

        private void RefreshSchedules()
        {
            scheduleGrid.Rows.Clear();
            foreach (SpotScheduleItem schedule in schedules.Where(schedule => schedule != null))
            {
                // Blank days are shown as ALL, matching the input caption. The row's Tag keeps the
                // schedule object for SelectedSchedules and RemoveClick.
                int index = scheduleGrid.Rows.Add(schedule.Active ? "YES" : "NO", schedule.Time, string.IsNullOrWhiteSpace(schedule.DaysOfWeek) ? "ALL" : schedule.DaysOfWeek, schedule.SpotTitle, schedule.PlayOrder);
                scheduleGrid.Rows[index].Tag = schedule;
            }
            scheduleGrid.ClearSelection();
        }

        private List<SpotScheduleItem> SelectedSchedules()
        {
            // Rows are taken in grid order whatever order they were selected in.
            return scheduleGrid.Rows.Cast<DataGridViewRow>()
                .Where(row => row.Selected)
                .Select(row => row.Tag as SpotScheduleItem)
                .Where(schedule => schedule != null)
                .ToList();
        }

        private void AddClick(object sender, EventArgs e)
        {
            string problem = AddSchedule();
            if (problem != null)
            {
                MessageBox.Show(this, problem, "COMMERCIAL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Adds a schedule from the input row and returns null, or returns why nothing was added.
        /// The time is kept as HH:mm and the days as typed; an order of NONE is kept blank.
        /// </summary>
        private string AddSchedule()
        {
            SpotItem spot = spotBox.SelectedItem as SpotItem;
            if (spot == null)
            {
                return "Choose a spot first.";
            }

            DateTime time;
            // One- and two-digit hours are both accepted: "9:05" parses and is stored as "09:05".
            // Input such as "25:00" or "1430" fails and shows the message.
            if (!DateTime.TryParseExact(timeBox.Text.Trim(), new[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                return "Time must be HH:mm, e.g. 14:30.";
            }

            string order = orderBox.SelectedItem == null ? string.Empty : orderBox.SelectedItem.ToString();
            // The new Id is one more than the largest existing Id, ignoring nulls: Ids 3 and 7
            // give 8, and an empty list gives 1. The new schedule copies the spot's Id, Title and
            // FileName and starts active.
            schedules.Add(new SpotScheduleItem
            {
                Id = schedules.Where(schedule => schedule != null).Select(schedule => schedule.Id).DefaultIfEmpty(0).Max() + 1,
                SpotId = spot.Id,
                SpotTitle = spot.Title,
                FileName = spot.FileName,
                Active = true,
                Time = time.ToString("HH:mm", CultureInfo.InvariantCulture),
                DaysOfWeek = daysBox.Text.Trim(),
                PlayOrder = order == "NONE" ? string.Empty : order
            });
            // Rebuilding the grid also clears its selection.
            RefreshSchedules();
            return null;
        }

        private void RemoveClick(object sender, EventArgs e)
        {
            // SelectedSchedules returns a finished list, so removing items from schedules inside
            // this loop does not disturb the iteration.
            foreach (SpotScheduleItem schedule in SelectedSchedules())
            {
                schedules.Remove(schedule);
            }
            RefreshSchedules();
        }

        /// <summary>
        /// Hands the selected schedules to the caller and closes. With none selected the request
        /// is still made, and the caller reports that nothing was chosen.
        /// </summary>
        private void PlayNowClick(object sender, EventArgs e)
        {
            // PlayNowSchedules is never null here: it starts as an empty list in the constructor
            // and ToList always returns a list.
            PlayNowSchedules = SelectedSchedules();
            PlayNowRequested = true;
            Close();
        }
    }
}
