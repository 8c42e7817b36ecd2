/*
 * Lets the user build ordered track lists from a song library and give each a start time. It works
 * on copies of the lists and schedules passed in and hands the edited collections back through
 * ProgramLists and ProgramSchedules. The left side edits one list at a time, held in currentList:
 * the chooser loads a list, double-clicks in the library append tracks, and buttons remove,
 * reorder, rename, delete or schedule it. The right side shows the library filtered by a search
 * text and a folder, and RefreshLibrary rebuilds it on every change. Track positions are kept as
 * 1..n after each edit, and new list and schedule Ids are one above the highest in use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    public sealed class ProgramCreatorForm : Form
    {
        /// <summary>
        /// Songs offered for adding, minus any whose Category RadioCategories.IsSpots accepts; the
        /// library grid and the folder box are built from it.
        /// </summary>
        private readonly List<Song> library;
        /// <summary>
        /// Working copies of the program lists. Every creation, rename and deletion lands here, and
        /// the caller reads them back through ProgramLists.
        /// </summary>
        private readonly List<ProgramListItem> lists;
        private readonly List<ProgramScheduleItem> schedules;
        /// <summary>
        /// Folder names supplied by the caller, merged with the library's own categories in
        /// RefreshCategoryBox.
        /// </summary>
        private readonly List<string> categories;
        private ComboBox listChooser;
        private TextBox listNameBox;
        private DataGridView myListGrid;
        private DataGridView libraryGrid;
        private TextBox searchBox;
        private ComboBox categoryBox;
        private Label clockLabel;
        /// <summary>
        /// The list being edited. Add, remove, move, save, clock and delete all act on it, and
        /// EnsureCurrentList creates one when it is null.
        /// </summary>
        private ProgramListItem currentList;

        /// <summary>
        /// Returns the live working collection, so it includes lists created by NEW LIST even if
        /// they were never filled.
        /// </summary>
        public List<ProgramListItem> ProgramLists { get { return lists; } }
        public List<ProgramScheduleItem> ProgramSchedules { get { return schedules; } }

        public ProgramCreatorForm(IEnumerable<Song> songs, IEnumerable<string> libraryCategories, IEnumerable<ProgramListItem> existingLists, IEnumerable<ProgramScheduleItem> existingSchedules)
        {
            // library and categories are set before BuildLayout because CreateLibraryPanel calls
            // RefreshCategoryBox, which reads both. Lists and schedules are rebuilt as new
            // objects, so edits here do not change the caller's items.
            library = songs == null ? new List<Song>() : songs.Where(song => !RadioCategories.IsSpots(song.Category)).ToList();
            categories = libraryCategories == null ? new List<string>() : libraryCategories.ToList();
            lists = existingLists == null ? new List<ProgramListItem>() : existingLists.Select(CloneList).ToList();
            schedules = existingSchedules == null ? new List<ProgramScheduleItem>() : existingSchedules.Select(CloneSchedule).ToList();

            Text = "CREATE PROGRAM";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1180, 700);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            // BuildLayout must come first, since RefreshListChooser, LoadList and NewList all use
            // controls it creates.
            BuildLayout();
            RefreshListChooser();
            // Leaves a current list in every case, chosen in the list chooser, whose selection
            // loads it. With no lists passed in, an empty new one is added to lists.
            if (lists.Count > 0) listChooser.SelectedItem = lists[0]; else NewList(null, EventArgs.Empty);
            RefreshLibrary();
        }

        private void BuildLayout()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(10), BackColor = Theme.Window };
            // The left column is fixed at 430 pixels for MY LIST; the library gets all the
            // remaining width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);
            root.Controls.Add(CreateMyListPanel(), 0, 0);
            root.Controls.Add(CreateLibraryPanel(), 1, 0);
        }

        private Control CreateMyListPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6), BackColor = Theme.Panel };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Panel };
            // Rows are a 34-pixel header, 86 pixels for chooser, name box and clock label, the
            // track grid filling the rest, and 92 pixels for the button bar, room for two wrapped
            // rows of 32-pixel buttons with margins.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            panel.Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "MY LIST", Dock = DockStyle.Fill, BackColor = Theme.Header, ForeColor = Color.Gold, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold) }, 0, 0);

            var listArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Panel, Padding = new Padding(0, 6, 0, 4) };
            listChooser = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Selecting an entry loads that list through ListSelectionChanged. The handler also
            // runs when code sets SelectedItem to a different entry.
            listChooser.SelectedIndexChanged += ListSelectionChanged;
            listArea.Controls.Add(listChooser, 0, 0);
            listNameBox = new TextBox { Dock = DockStyle.Fill, BackColor = Theme.PanelAlt, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            // Holds the name to apply on save. SaveCurrentList reads it, so typing here renames
            // the list only when it is saved.
            listArea.Controls.Add(listNameBox, 0, 1);
            clockLabel = new Label { Dock = DockStyle.Fill, ForeColor = Theme.AccentOrange, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont };
            listArea.Controls.Add(clockLabel, 0, 2);
            layout.Controls.Add(listArea, 0, 1);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Panel, AutoScroll = false, WrapContents = true };
            buttons.Controls.Add(Button("SAVE LIST", SaveListClick, Theme.AccentGreen, 92));
            buttons.Controls.Add(Button("NEW LIST", NewList, Theme.Accent, 86));
            buttons.Controls.Add(Button("CLOCK", ClockClick, Color.FromArgb(148, 76, 12), 78));
            buttons.Controls.Add(Button("DELETE LIST", DeleteListClick, Theme.Danger, 102));
            buttons.Controls.Add(Button("REMOVE TRACK", RemoveTrackClick, Theme.Danger, 116));
            buttons.Controls.Add(Button("UP", MoveTrackUp, Theme.Accent, 55));
            buttons.Controls.Add(Button("DOWN", MoveTrackDown, Theme.Accent, 70));
            buttons.Controls.Add(Button("OK", SaveAndClose, Theme.AccentGreen, 70));

            myListGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(myListGrid);
            myListGrid.MultiSelect = false;
            myListGrid.Columns.Add("No", "#");
            myListGrid.Columns.Add("Artist", "ARTIST");
            myListGrid.Columns.Add("Title", "TITLE");
            myListGrid.Columns.Add("Category", "CATEGORY");
            myListGrid.Columns[0].Width = 36; myListGrid.Columns[0].FillWeight = 8; myListGrid.Columns[1].FillWeight = 25; myListGrid.Columns[2].FillWeight = 42; myListGrid.Columns[3].FillWeight = 25;
            // Double-clicking a track removes it. RemoveTrackClick fits this event because its
            // EventArgs parameter is a base of DataGridViewCellEventArgs, and it works from
            // CurrentRow, not the event's row index.
            myListGrid.CellDoubleClick += RemoveTrackClick;
            layout.Controls.Add(myListGrid, 0, 2);
            layout.Controls.Add(buttons, 0, 3);
            return panel;
        }

        private Control CreateLibraryPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6), BackColor = Theme.Panel };
            panel.Controls.Add(new Label { Text = "MY LIBRARY", Dock = DockStyle.Top, Height = 34, BackColor = Theme.Header, ForeColor = Color.Gold, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold) });
            var filterBar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, ColumnCount = 2, RowCount = 2, BackColor = Theme.Panel, Padding = new Padding(0, 6, 0, 4) };
            filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            filterBar.Controls.Add(new Label { Text = "SEARCH", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 0);
            filterBar.Controls.Add(new Label { Text = "FOLDER", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 1, 0);
            searchBox = new TextBox { Dock = DockStyle.Fill };
            // Each keystroke rebuilds the library grid with the new filter.
            searchBox.TextChanged += (s, e) => RefreshLibrary();
            filterBar.Controls.Add(searchBox, 0, 1);
            categoryBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            categoryBox.SelectedIndexChanged += (s, e) => RefreshLibrary();
            filterBar.Controls.Add(categoryBox, 1, 1);
            panel.Controls.Add(filterBar);
            libraryGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(libraryGrid);
            libraryGrid.MultiSelect = false;
            libraryGrid.Columns.Add("Artist", "ARTIST");
            libraryGrid.Columns.Add("Title", "TITLE");
            libraryGrid.Columns.Add("Category", "FOLDER");
            // Double-clicking a library row appends that song to the current list.
            libraryGrid.CellDoubleClick += AddLibraryTrack;
            panel.Controls.Add(libraryGrid);
            // Filling the folder box selects an entry, and its SelectedIndexChanged runs
            // RefreshLibrary. libraryGrid already exists at this point, so the grid is filled
            // here.
            RefreshCategoryBox();
            return panel;
        }

        /// <summary>
        /// Shared by the eight MY LIST buttons. Width is set per caption and height is fixed at 32,
        /// with the click handler attached before return.
        /// </summary>
        private Button Button(string text, EventHandler click, Color color, int width)
        {
            var button = new Button { Text = text, Width = width, Height = 32, Margin = new Padding(4), FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = Theme.SectionFont };
            button.Click += click;
            return button;
        }

        private void RefreshCategoryBox()
        {
            // Guards against calls made before CreateLibraryPanel has created the box.
            if (categoryBox == null) return;
            // Remembers the shown folder so a rebuild keeps it if it is still present. On the
            // first call the text is empty and ALL is chosen.
            var selected = categoryBox.Text;
            categoryBox.Items.Clear();
            categoryBox.Items.Add("ALL");
            // Joins the caller's folders with those used by library songs, drops blank names and
            // merges case variants. The first spelling seen is kept, so the caller's wins.
            // Example: caller "Rock" and songs in "ROCK" and "Jazz" give ALL, Jazz, Rock.
            foreach (var category in categories.Concat(library.Select(song => song.Category)).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value)) categoryBox.Items.Add(category);
            // The match is case-insensitive. Setting SelectedItem raises SelectedIndexChanged and
            // so refreshes the library.
            categoryBox.SelectedItem = categoryBox.Items.Cast<object>().FirstOrDefault(item => string.Equals(item.ToString(), selected, StringComparison.OrdinalIgnoreCase)) ?? "ALL";
        }

        private void RefreshLibrary()
        {
            if (libraryGrid == null) return;
            // The query is trimmed and lowercased, and Safe lowercases each field, so matching is
            // a case-insensitive substring search: " beat " finds an artist "The Beatles".
            var query = searchBox == null ? string.Empty : searchBox.Text.Trim().ToLowerInvariant();
            var category = categoryBox == null ? "ALL" : categoryBox.Text;
            IEnumerable<Song> rows = library;
            if (!string.IsNullOrWhiteSpace(query)) rows = rows.Where(song => Safe(song.Artist).Contains(query) || Safe(song.Title).Contains(query) || Safe(song.Category).Contains(query));
            // ALL in any case, or an empty folder, means no folder filter. Otherwise
            // RadioCategories.Same decides which songs belong.
            if (!string.IsNullOrWhiteSpace(category) && !string.Equals(category, "ALL", StringComparison.OrdinalIgnoreCase)) rows = rows.Where(song => RadioCategories.Same(song.Category, category));
            libraryGrid.Rows.Clear();
            foreach (var song in rows.OrderBy(song => song.Artist).ThenBy(song => song.Title))
            {
                int index = libraryGrid.Rows.Add(song.Artist, song.Title, song.Category);
                // The Song object rides on the row's Tag so AddLibraryTrack can read it back
                // whatever the sort or filter.
                libraryGrid.Rows[index].Tag = song;
            }
        }

        private void RefreshListChooser()
        {
            if (listChooser == null) return;
            // The current list is kept before Items.Clear, which clears the selection, and is then
            // found again by Id among the newly sorted items.
            var keep = currentList;
            listChooser.Items.Clear();
            // Items are the list objects themselves, sorted by Name, so a renamed list moves to
            // its new place after a save.
            foreach (var list in lists.OrderBy(list => list.Name)) listChooser.Items.Add(list);
            // If nothing is current, no item is selected. Reselecting the current list raises
            // SelectedIndexChanged, but ListSelectionChanged ignores it because the Id is
            // unchanged.
            if (keep != null) listChooser.SelectedItem = listChooser.Items.Cast<object>().FirstOrDefault(item => ((ProgramListItem)item).Id == keep.Id);
        }

        private void ListSelectionChanged(object sender, EventArgs e)
        {
            var selected = listChooser.SelectedItem as ProgramListItem;
            // Loads only on a real change of list, since reloading the same one would overwrite
            // unsaved text in listNameBox with the stored name. Null selections, as after
            // Items.Clear, are ignored.
            if (selected != null && (currentList == null || selected.Id != currentList.Id)) LoadList(selected);
        }

        private void LoadList(ProgramListItem list)
        {
            currentList = list;
            listNameBox.Text = list == null ? string.Empty : list.Name;
            RefreshMyList();
            UpdateClockLabel();
        }

        private void RefreshMyList()
        {
            myListGrid.Rows.Clear();
            if (currentList == null || currentList.Tracks == null) return;
            int position = 1;
            // Rows follow Position order, and Position is rewritten as 1..n as they are shown,
            // closing gaps: stored positions 2, 5, 9 become 1, 2, 3. The Tracks list itself is not
            // reordered here.
            foreach (var track in currentList.Tracks.OrderBy(track => track.Position))
            {
                track.Position = position;
                int row = myListGrid.Rows.Add(position.ToString(), track.Artist, track.Title, track.Category);
                myListGrid.Rows[row].Tag = track;
                position++;
            }
        }

        private void AddLibraryTrack(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index is the column header.
            if (e.RowIndex < 0) return;
            var song = libraryGrid.Rows[e.RowIndex].Tag as Song;
            if (song == null) return;
            EnsureCurrentList();
            // The track is appended with Position one past the current count, so it shows last.
            // Adding the same song again gives a second, separate track.
            currentList.Tracks.Add(ToProgramTrack(song, currentList.Tracks.Count + 1));
            RefreshMyList();
        }

        private void RemoveTrackClick(object sender, EventArgs e)
        {
            // Acts on the grid's current row, whose Tag holds the track object set by
            // RefreshMyList.
            if (currentList == null || currentList.Tracks == null || myListGrid.CurrentRow == null) return;
            var track = myListGrid.CurrentRow.Tag as ProgramTrackItem;
            if (track == null) return;
            currentList.Tracks.Remove(track);
            // Renumbers in Tracks list order to close the gap left by the removal before the grid
            // is rebuilt.
            RenumberTracks(currentList);
            RefreshMyList();
        }

        private void MoveTrackUp(object sender, EventArgs e) { MoveSelectedTrack(-1); }
        private void MoveTrackDown(object sender, EventArgs e) { MoveSelectedTrack(1); }

        /// <summary>
        /// Moves the current track one place: delta -1 for UP, +1 for DOWN.
        /// </summary>
        private void MoveSelectedTrack(int delta)
        {
            if (currentList == null || currentList.Tracks == null || myListGrid.CurrentRow == null) return;
            var track = myListGrid.CurrentRow.Tag as ProgramTrackItem;
            if (track == null) return;
            // Works on a copy sorted by Position, then stores it as Tracks, so list order and
            // positions agree afterwards. Example: A, B, C, D with C selected and UP gives index
            // 2, target 1 and the new order A, C, B, D.
            var ordered = currentList.Tracks.OrderBy(item => item.Position).ToList();
            int index = ordered.IndexOf(track);
            int target = index + delta;
            // Moving the first track up or the last one down puts target outside the list, and
            // nothing changes.
            if (index < 0 || target < 0 || index >= ordered.Count || target >= ordered.Count) return;
            ordered.RemoveAt(index);
            ordered.Insert(target, track);
            currentList.Tracks = ordered;
            RenumberTracks(currentList);
            RefreshMyList();
            // The grid rows follow the new positions, so row target is the moved track. It becomes
            // the current row, which the next UP, DOWN or REMOVE TRACK acts on.
            if (target >= 0 && target < myListGrid.Rows.Count) myListGrid.CurrentCell = myListGrid.Rows[target].Cells[0];
        }

        private void NewList(object sender, EventArgs e)
        {
            // The Id is one above the highest in lists. The name is PROGRAM plus the day, month,
            // hour and minute, separated by dashes.
            currentList = new ProgramListItem { Id = NextListId(), Name = "PROGRAM " + DateTime.Now.ToString("dd-MM HH-mm") };
            currentList.Tracks = new List<ProgramTrackItem>();
            // The list joins lists at once while still empty, and stays there even if it is never
            // saved.
            lists.Add(currentList);
            listNameBox.Text = currentList.Name;
            // currentList is set before this refresh so the chooser reselects the new list, and
            // ListSelectionChanged does not reload it.
            RefreshListChooser();
            RefreshMyList();
            UpdateClockLabel();
        }

        private void SaveListClick(object sender, EventArgs e)
        {
            EnsureCurrentList();
            string chosenName = PromptListName(currentList.Name);
            // Cancel, closing the dialog or a blank name leaves the list and the name box
            // untouched.
            if (string.IsNullOrWhiteSpace(chosenName)) return;
            // SaveCurrentList takes the name from the box, so the chosen name is put there first.
            listNameBox.Text = chosenName;
            SaveCurrentList(true);
        }

        /// <summary>
        /// Applies the name box and renumbering to currentList and reports whether it holds tracks.
        /// It changes only the in-memory list, which the caller reads through ProgramLists.
        /// </summary>
        private bool SaveCurrentList(bool showMessage)
        {
            EnsureCurrentList();
            // A blank name falls back to PROGRAM plus the list Id.
            currentList.Name = string.IsNullOrWhiteSpace(listNameBox.Text) ? "PROGRAM " + currentList.Id : listNameBox.Text.Trim();
            RenumberTracks(currentList);
            // The name and numbering are already applied when an empty list is refused here with
            // false. The chooser is then not refreshed.
            if (currentList.Tracks == null || currentList.Tracks.Count == 0) { MessageBox.Show(this, "Add songs to MY LIST first.", "CREATE PROGRAM", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            RefreshListChooser();
            if (showMessage) MessageBox.Show(this, "List saved.", "CREATE PROGRAM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Shows a modal name dialog. It returns the trimmed text after SAVE or Enter, and null
        /// after CANCEL, Escape or closing the window.
        /// </summary>
        private string PromptListName(string currentName)
        {
            using (var form = new Form())
            {
                form.Text = "LIST NAME"; form.StartPosition = FormStartPosition.CenterParent; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false; form.ClientSize = new Size(360, 135); form.BackColor = Theme.Window; form.ForeColor = Theme.Text; form.Font = Theme.BodyFont;
                form.Controls.Add(new Label { Text = "NAME", Left = 16, Top = 18, Width = 80, ForeColor = Theme.Muted, Font = Theme.SectionFont });
                var input = new TextBox { Left = 96, Top = 15, Width = 240, Text = currentName ?? string.Empty }; form.Controls.Add(input);
                var save = new Button { Text = "SAVE", Left = 166, Top = 78, Width = 78, Height = 30, BackColor = Theme.AccentGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "CANCEL", Left = 252, Top = 78, Width = 84, Height = 30, BackColor = Theme.Danger, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
                // AcceptButton and CancelButton bind Enter and Escape to SAVE and CANCEL, and each
                // button's DialogResult closes the form.
                form.Controls.Add(save); form.Controls.Add(cancel); form.AcceptButton = save; form.CancelButton = cancel;
                return form.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : null;
            }
        }

        private void ClockClick(object sender, EventArgs e)
        {
            // A clock is set only for a list with tracks. SaveCurrentList also applies the typed
            // name first, with no message on success.
            if (!SaveCurrentList(false)) return;
            // Picks the latest active schedule for this list, if any. Its time seeds the clock
            // dialog; otherwise the current time does.
            var existing = schedules.Where(schedule => schedule.ProgramListId == currentList.Id && schedule.Active).OrderByDescending(schedule => schedule.ScheduledAt).FirstOrDefault();
            using (var form = new ProgramClockForm(existing == null ? DateTime.Now : existing.ScheduledAt))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // Without one, a new schedule with the next free Id is tied to this list by
                // ProgramListId. Only this one schedule is changed; other active schedules of the
                // list stay as they were.
                if (existing == null) { existing = new ProgramScheduleItem { Id = NextScheduleId(), ProgramListId = currentList.Id }; schedules.Add(existing); }
                existing.ProgramName = currentList.Name;
                existing.ScheduledAt = form.ScheduledAt;
                existing.Active = true;
                // LastQueuedKey is cleared on every reschedule. ProgramName is copied from the
                // list, so it follows a later rename only when the clock is set again.
                existing.LastQueuedKey = string.Empty;
            }
            UpdateClockLabel();
        }

        private void DeleteListClick(object sender, EventArgs e)
        {
            var selected = currentList;
            if (selected == null) return;
            if (MessageBox.Show(this, "Delete list " + selected.Name + "?", "CREATE PROGRAM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            lists.Remove(selected);
            // Removes every schedule tied to the deleted list, active or not.
            schedules.RemoveAll(schedule => schedule.ProgramListId == selected.Id);
            // Cleared before the chooser refresh so no item is reselected and the next selection
            // loads a list.
            currentList = null;
            RefreshListChooser();
            // There is always a current list afterwards, chosen in the list chooser. If none
            // remain, a new empty one is created.
            if (lists.Count > 0) listChooser.SelectedItem = lists[0]; else NewList(null, EventArgs.Empty);
        }

        private void SaveAndClose(object sender, EventArgs e)
        {
            // Saves only a list with tracks, so OK never shows the empty-list message. An empty
            // list keeps its old name.
            if (currentList != null && currentList.Tracks != null && currentList.Tracks.Count > 0) SaveCurrentList(false);
            // Setting DialogResult closes the modal form with OK.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Creates and registers a new empty list when none is current, like NewList but without
        /// refreshing the grid or clock label. It is called before adding a track or saving.
        /// </summary>
        private void EnsureCurrentList()
        {
            if (currentList != null) return;
            currentList = new ProgramListItem { Id = NextListId(), Name = "PROGRAM " + DateTime.Now.ToString("dd-MM HH-mm"), Tracks = new List<ProgramTrackItem>() };
            lists.Add(currentList);
            listNameBox.Text = currentList.Name;
            RefreshListChooser();
        }

        private void UpdateClockLabel()
        {
            if (clockLabel == null) return;
            if (currentList == null) { clockLabel.Text = "No list selected"; return; }
            // Uses the same lookup as ClockClick: the latest active schedule of the list. The "/"
            // in the format is the current culture's date separator.
            var schedule = schedules.Where(item => item.ProgramListId == currentList.Id && item.Active).OrderByDescending(item => item.ScheduledAt).FirstOrDefault();
            clockLabel.Text = schedule == null ? "CLOCK: not scheduled" : "CLOCK: " + schedule.ScheduledAt.ToString("dd/MM/yyyy HH:mm");
        }

        /// <summary>
        /// One above the highest Id in use, or 1 when empty: Ids 1 and 4 give 5. Deleting the
        /// highest list lets its Id be issued again.
        /// </summary>
        private int NextListId() { return lists.Count == 0 ? 1 : lists.Max(list => list.Id) + 1; }
        /// <summary>
        /// Follows the same rule for schedules.
        /// </summary>
        private int NextScheduleId() { return schedules.Count == 0 ? 1 : schedules.Max(schedule => schedule.Id) + 1; }
        /// <summary>
        /// Copies the song's play data into a new track at the given position.
        /// </summary>
        private static ProgramTrackItem ToProgramTrack(Song song, int position) { return new ProgramTrackItem { Position = position, Artist = song.Artist, Title = song.Title, Category = song.Category, Duration = song.Duration, FileName = song.FileName, CueStartMilliseconds = song.CueStartMilliseconds, CueEndMilliseconds = song.CueEndMilliseconds }; }

        /// <summary>
        /// Numbers tracks 1..n by their order in the Tracks list, not by their old Position.
        /// </summary>
        private static void RenumberTracks(ProgramListItem list)
        {
            if (list == null || list.Tracks == null) return;
            for (int i = 0; i < list.Tracks.Count; i++) list.Tracks[i].Position = i + 1;
        }

        /// <summary>
        /// Builds a new list with new track objects, so edits here stay off the caller's lists.
        /// Null tracks become an empty list.
        /// </summary>
        private static ProgramListItem CloneList(ProgramListItem source)
        {
            if (source == null) return null;
            return new ProgramListItem { Id = source.Id, Name = source.Name, Tracks = source.Tracks == null ? new List<ProgramTrackItem>() : source.Tracks.Select(CloneTrack).ToList() };
        }

        private static ProgramTrackItem CloneTrack(ProgramTrackItem source)
        {
            return new ProgramTrackItem { Position = source.Position, Artist = source.Artist, Title = source.Title, Category = source.Category, Duration = source.Duration, FileName = source.FileName, CueStartMilliseconds = source.CueStartMilliseconds, CueEndMilliseconds = source.CueEndMilliseconds };
        }

        /// <summary>
        /// Copies each field into a new schedule.
        /// </summary>
        private static ProgramScheduleItem CloneSchedule(ProgramScheduleItem source)
        {
            return new ProgramScheduleItem { Id = source.Id, ProgramListId = source.ProgramListId, ProgramName = source.ProgramName, ScheduledAt = source.ScheduledAt, Active = source.Active, LastQueuedKey = source.LastQueuedKey };
        }
        /// <summary>
        /// Blank or null fields become empty text, so the search's Contains never sees null. Other
        /// values are lowercased to match the lowercased query.
        /// </summary>
        private static string Safe(string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : value.ToLowerInvariant(); }
    }
}
