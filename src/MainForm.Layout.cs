/*
 * Builds the main window's whole control tree: a root table with the two decks on top, the on-air
 * queue and the music library in the middle, a strip of mode and tool buttons below, and a status
 * bar at the bottom. InitializeLayout assigns the form fields that the rest of the partial class
 * reads, such as the deck labels, grids, search box, category filter and several buttons, and it
 * wires each button and grid event to a handler. CreateDeck builds one deck and hands its widgets
 * back through out parameters, so the same code fills the separate A and B fields. CreateLogoBox
 * loads an optional logo image from the program folder and wraps it in a LogoBox.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FenvaBex.Controls;

namespace FenvaBex {
    public sealed partial class MainForm : Form {
        private void InitializeLayout() {
            // Two equal columns and four rows, from top to bottom: decks, queue and library,
            // button strip, status bar.
            TableLayoutPanel root = new TableLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(7), ColumnCount = 2, RowCount = 4 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            // The percent row takes whatever height is left after the fixed rows (210 + 165 + 28 =
            // 403 px) and the 7 px padding on each side.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); Controls.Add(root);
            // Only deck A passes true for showMixControl, so only deck A gets the wider side
            // column and the mix control. The out arguments fill deck A's fields, and the last
            // three arguments become its PLAY, PAUSE and STOP click handlers.
            root.Controls.Add(CreateDeck("PLAYER A", true, out songA, out timeA, out totalTimeA, out remainingTimeA, out onAirA, out posA, out volA, out meterA, PlayA, PauseA, StopA), 0, 0);
            root.Controls.Add(CreateDeck("PLAYER B", false, out songB, out timeB, out totalTimeB, out remainingTimeB, out onAirB, out posB, out volB, out meterB, PlayB, PauseB, StopB), 1, 0);
            // Section returns the outer section panel and, through its out parameter, the inner
            // panel that holds the content. Both get the queue colour so the whole section looks
            // like one block.
            Panel queueContent; Panel queueSection = Section("AIR PLAY - PLAYLIST ON AIR", out queueContent); queueSection.BackColor = QueueDarkBlue; queueContent.BackColor = QueueDarkBlue; queueGrid = CreateGrid();
            ApplyQueueGridTheme(queueGrid);
            // Column order matters: the lines below set widths by position, so index 0 is the
            // number column and index 5 is HISTORY.
            queueGrid.Columns.Add("No", "#"); queueGrid.Columns.Add("Artist", "ARTIST"); queueGrid.Columns.Add("Title", "TITLE");
            queueGrid.Columns.Add("Category", "CATEGORY"); queueGrid.Columns.Add("State", "STATUS"); queueGrid.Columns.Add("History", "HISTORY");
            queueGrid.ColumnHeadersDefaultCellStyle.BackColor = QueueDarkBlueHeader;
            queueGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = QueueDarkBlueHeader;
            // The six fill weights add up to 100 (6 + 18 + 28 + 14 + 13 + 21). When the grid fills
            // its width, each weight reads as that column's percent share of the space.
            queueGrid.Columns[0].Width = 28; queueGrid.Columns[0].FillWeight = 6; queueGrid.Columns[1].FillWeight = 18; queueGrid.Columns[2].FillWeight = 28;
            queueGrid.Columns[3].FillWeight = 14; queueGrid.Columns[4].FillWeight = 13; queueGrid.Columns[5].FillWeight = 21;
            // Double-clicking any cell plays the selected queue row; the clicked cell itself is
            // not used. The drag handlers only receive DragOver and DragDrop because AllowDrop is
            // set to true.
            queueGrid.CellDoubleClick += delegate { PlaySelectedQueueTrack(); }; queueGrid.MouseDown += QueueMouseDown; queueGrid.MouseMove += QueueMouseMove;
            queueGrid.DragOver += QueueDragOver; queueGrid.DragDrop += QueueDragDrop; queueGrid.AllowDrop = true;
            // The banner starts hidden and is docked across the top of the queue content.
            spotOnAirBanner = new Label() { Dock = DockStyle.Top, Height = 28, Visible = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), ForeColor = Color.White, BackColor = Green };
            FlowLayoutPanel queueActions = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 42, AutoScroll = true, BackColor = QueueDarkBlue };
            queueActions.Controls.Add(Btn("PLAY", delegate { PlaySelectedQueueTrack(); }, Green));
            queueActions.Controls.Add(Btn("REMOVE", RemoveQueueRows, Red)); queueActions.Controls.Add(Btn("MOVE UP", MoveQueueUp, Blue)); queueActions.Controls.Add(Btn("MOVE DOWN", MoveQueueDown, Blue));
            queueActions.Controls.Add(Btn("SAVE", SaveQueueClick, Gray)); queueActions.Controls.Add(Btn("CLEAR", ClearQueue, Gray));
            // WinForms docks the last-added controls first, so the banner and the action bar claim
            // the top and bottom edges before the grid is laid out in the space between them.
            queueContent.Controls.Add(queueGrid); queueContent.Controls.Add(spotOnAirBanner); queueContent.Controls.Add(queueActions);
            root.Controls.Add(queueSection, 0, 1);
            // The search panel is 56 px tall: the 28 px search box is docked at the top and the 26
            // px filter row at the bottom. The library is refreshed on every change to the search
            // text.
            Panel libraryContent; Panel lib = Section("MUSIC DATABASE", out libraryContent, out libraryTitle); Panel searchPanel = new Panel() { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(10, 29, 49) }; search = new TextBox() { Dock = DockStyle.Top, Height = 28 }; search.TextChanged += delegate { RefreshLibrary(); };
            Panel filterPanel = new Panel() { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(10, 29, 49) };
            // This Btn overload also takes a width and a height; the RELOAD ALL button is 105 by
            // 26 px.
            Button reload = Btn("RELOAD ALL", ReloadAllLibrary, Color.FromArgb(0, 132, 120), 105, 26);
            reload.Dock = DockStyle.Right;
            reload.Margin = Padding.Empty;
            categoryFilter = new ComboBox() { Dock = DockStyle.Fill, Height = 26, DropDownStyle = ComboBoxStyle.DropDownList }; categoryFilter.SelectedIndexChanged += delegate { RefreshLibrary(); };
            // The reload button is added after the combo box, so it is docked to the right first
            // and the combo box fills the width that remains.
            searchPanel.Controls.Add(search); filterPanel.Controls.Add(categoryFilter); filterPanel.Controls.Add(reload); searchPanel.Controls.Add(filterPanel);
            libraryGrid = CreateGrid(); libraryGrid.Columns.Add("Artist", "ARTIST"); libraryGrid.Columns.Add("Title", "TITLE"); libraryGrid.Columns.Add("Category", "CATEGORY"); libraryGrid.Columns.Add("Level", "LEVEL");
            // These weights also add up to 100 (28 + 46 + 18 + 8).
            libraryGrid.Columns["Artist"].FillWeight = 28; libraryGrid.Columns["Title"].FillWeight = 46; libraryGrid.Columns["Category"].FillWeight = 18; libraryGrid.Columns["Level"].FillWeight = 8;
            // The minimum width keeps the narrow LEVEL column readable when the grid shrinks.
            libraryGrid.Columns["Level"].MinimumWidth = 48;
            libraryGrid.Columns["Level"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            libraryGrid.CellDoubleClick += delegate { AddSelectedToQueue(); }; libraryGrid.ColumnHeaderMouseClick += LibraryHeaderMouseClick;
            // The library grid gets all the width except a fixed 252 px column on the right, which
            // holds the action buttons.
            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(10, 29, 49) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252));
            Panel tableHost = new Panel() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 29, 49) };
            Panel controls = new Panel() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(4, 2, 2, 2) };
            // The table has eight rows at 12.5 % each, which together fill the full height.
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 8, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(0) };
            for (int c = 0; c < 2; c++)
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int r = 0; r < 8; r++)
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 12.5f));
            // The AddButtonCell arguments are the table, the text, the handler, the colour, the
            // column and then the row, so ADD SONGS at (1, 0) sits to the right of ADD FOLDER.
            AddButtonCell(actions, "ADD FOLDER", AddFolder, Blue, 0, 0);
            AddButtonCell(actions, "ADD SONGS", AddSongs, Blue, 1, 0);
            AddButtonCell(actions, "REMOVE", RemoveSongs, Red, 0, 1);
            AddButtonCell(actions, "REMOVE FOLDER", RemoveFolder, Color.FromArgb(165, 78, 22), 1, 1);
            AddButtonCell(actions, "OPEN LOCATION", OpenLocation, Gray, 0, 2);
            AddButtonCell(actions, "ADD FIRST", delegate { AddSelectedToQueue(); }, Green, 1, 2);
            AddButtonCell(actions, "LOAD A", delegate { LoadSelected("A"); }, Blue, 0, 3);
            AddButtonCell(actions, "LOAD B", delegate { LoadSelected("B"); }, Blue, 1, 3);
            AddButtonCell(actions, "IMPORT SONG", OpenImportSong, Green, 0, 4);
            AddButtonCell(actions, "SPOTS", OpenSpots, Color.FromArgb(148, 76, 12), 1, 4);
            // AddButtonCell returns the button it made, and these two are kept in fields for other
            // members of the form.
            broadcastStartButton = AddButtonCell(actions, "BROADCAST START", StartBroadcast, Color.FromArgb(0, 132, 120), 0, 5);
            broadcastStopButton = AddButtonCell(actions, "REBROADCAST STOP", StartMyStation, Red, 1, 5);
            // AddButtonCellSpan places the button at column 0, row 6 and stretches it across both
            // columns.
            AddButtonCellSpan(actions, "BROADCAST SETTINGS", OpenBroadcastSettings, Color.FromArgb(198, 70, 155), 0, 6, 2);
            AddButtonCell(actions, "RELINK FOLDER", RelinkMissingSongs, Color.FromArgb(88, 47, 150), 0, 7);
            AddButtonCell(actions, "CLEAN MISSING", CleanMissingSongs, Color.FromArgb(165, 78, 22), 1, 7);
            // Rows 0 and 1 hold the tool buttons, and rows 2 and 3 hold the twelve jingle buttons,
            // six to a row. Each column gets 100 / 6 ≈ 16.67 %.
            TableLayoutPanel toolActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 4, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(2) };
            for (int c = 0; c < 6; c++)
                toolActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6f));
            for (int r = 0; r < 4; r++)
                toolActions.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            AddButtonCell(toolActions, "SCHEDULE", OpenSchedule, Color.FromArgb(148, 76, 12), 0, 0);
            AddButtonCellSpan(toolActions, "SCHEDULE INFO", OpenScheduleInfo, Color.FromArgb(0, 132, 120), 1, 0, 2);
            AddButtonCellSpan(toolActions, "CREATE PROGRAM", OpenCreateProgram, Color.FromArgb(88, 47, 150), 3, 0, 2);
            AddButtonCell(toolActions, "AUTO CUE SCAN", ManualAutoCue, Color.FromArgb(0, 132, 120), 5, 0);
            AddButtonCellSpan(toolActions, "MONITOR", MonitorSelectedSong, Color.FromArgb(46, 169, 223), 0, 1, 2);
            AddButtonCellSpan(toolActions, "STOP MONITOR", StopMonitor, Red, 2, 1, 2);
            AddButtonCellSpan(toolActions, "AUDIO SETTINGS", OpenMonitorSettings, Color.FromArgb(198, 70, 155), 4, 1, 2);
            // All twelve buttons share InstantClick and InstantMouseUp, and the zero-based index
            // stored in Tag tells the handlers which slot was used. The cell is column b % 6, row
            // 2 + b / 6: for example, b = 7 (JINGLE 8) goes to column 1, row 3.
            instantButtons = new Button[12];
            for (int b = 0; b < instantButtons.Length; b++) {
                Button instantButton = Btn("JINGLE " + (b + 1), InstantClick, Color.FromArgb(88, 47, 150), 90, 34);
                instantButton.Dock = DockStyle.Fill;
                instantButton.Margin = new Padding(2);
                instantButton.Tag = b;
                instantButton.MouseUp += InstantMouseUp;
                instantButtons[b] = instantButton;
                toolActions.Controls.Add(instantButton, b % 6, 2 + b / 6);
            }
            // The grid is added before the search panel, so the top-docked search panel is laid
            // out first and the grid sits below it.
            tableHost.Controls.Add(libraryGrid);
            tableHost.Controls.Add(searchPanel);
            controls.Controls.Add(actions);
            bottom.Controls.Add(tableHost, 0, 0);
            bottom.Controls.Add(controls, 1, 0);
            libraryContent.Controls.Add(bottom);
            // toolActions is not placed here: it goes into the right half of the button strip
            // further down.
            root.Controls.Add(lib, 1, 1);

            // No RowCount is set, so this table has one row: mode buttons on the left half and
            // tool buttons on the right.
            TableLayoutPanel mainControls = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(3),
                BackColor = Color.FromArgb(10, 29, 49)
            };
            mainControls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mainControls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            TableLayoutPanel modeGrid = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 3,
                BackColor = Color.FromArgb(10, 29, 49),
                Padding = new Padding(2)
            };
            for (int c = 0; c < 3; c++)
                modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            // The row heights are 34 %, 33 % and 33 %, which add up to 100 %.
            modeGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            modeGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            modeGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            // The AUTO and MANUAL buttons are kept in fields, unlike the other mode buttons, which
            // stay local.
            autoButton = ModeButton("AUTO RELIEF 28 + PLAY", AutoMode, Color.FromArgb(148, 76, 12));
            manualButton = ModeButton("MANUAL", ManualMode, Green);
            modeGrid.Controls.Add(autoButton, 0, 0);
            modeGrid.Controls.Add(manualButton, 1, 0);
            modeGrid.Controls.Add(ModeButton("REMOVE QUEUE", RemoveQueueRows, Red), 0, 1);
            modeGrid.Controls.Add(ModeButton("COMMERCIAL", OpenCommercials, Color.FromArgb(148, 76, 12)), 1, 1);
            Button settingsButton = ModeButton("SETTINGS", OpenStartupSettings, Color.FromArgb(126, 63, 181));
            settingsButton.ForeColor = Color.White;
            modeGrid.Controls.Add(settingsButton, 0, 2);
            modeGrid.Controls.Add(ModeButton("NEXT / MIX", NextMix, Blue), 1, 2);
            // The station logo sits in the third column and spans all three rows.
            Control logo = CreateStationLogoPanel();
            modeGrid.Controls.Add(logo, 2, 0);
            modeGrid.SetRowSpan(logo, 3);
            mainControls.Controls.Add(modeGrid, 0, 0);
            mainControls.Controls.Add(toolActions, 1, 0);
            // The span can be set before Add because TableLayoutPanel stores it per control and
            // applies it once the control is in the table.
            root.SetColumnSpan(mainControls, 2);
            root.Controls.Add(mainControls, 0, 2);
            Panel statusBar = new Panel() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(6, 17, 31) };
            status = new Label() { Dock = DockStyle.Fill, Text = "AUTODJ ACTIVE", ForeColor = Color.LightGreen, TextAlign = ContentAlignment.MiddleLeft };
            // The demo label is added after the status label, so it is docked to the right first
            // at 360 px and the status label fills the width that remains.
            demoStatusLabel = new Label() { Dock = DockStyle.Right, Width = 360, Text = "AIR PLAY DEMO", ForeColor = Color.Black, BackColor = Color.Gold,
                TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 9, FontStyle.Bold) };
            statusBar.Controls.Add(status);
            statusBar.Controls.Add(demoStatusLabel);
            root.SetColumnSpan(statusBar, 2);
            root.Controls.Add(statusBar, 0, 3);
            // A slider value of 0 to 100 is scaled by 10 to a deck volume of 0 to 1000: the
            // default 80 gives 800. These handlers are attached after CreateDeck has set Value =
            // 80, so that starting value does not call SetDeckOutputVolume here.
            volA.ValueChanged += delegate { SetDeckOutputVolume("A", volA.Value * 10); }; volB.ValueChanged += delegate { SetDeckOutputVolume("B", volB.Value * 10); };
        }
        /// <summary>
        /// Builds one deck inside a GroupBox: a header with the ON AIR label, song title and times;
        /// an elapsed-time line; the transport buttons with a volume slider; a clickable position
        /// bar; and a side column with a logo and a VU meter. The widgets come back through the out
        /// parameters, and play, pause and stop become the click handlers of the three buttons.
        /// </summary>
        private GroupBox CreateDeck(string title, bool showMixControl, out Label song, out Label time, out Label totalTime, out Label remainingTime, out Label onAir, out ProgressBar position, out TrackBar volume, out VuMeter meter, EventHandler play, EventHandler pause, EventHandler stop) {
            GroupBox gb = new GroupBox() { Text = title, Dock = DockStyle.Fill, ForeColor = Color.DeepSkyBlue, Padding = new Padding(10) };
            TableLayoutPanel layout = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // With the mix control the side column is 220 px wide; without it, 188 px.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, showMixControl ? 220 : 188));
            Panel player = new Panel() { Dock = DockStyle.Fill };
            // The header is 96 px tall: a 25 px ON AIR strip across both columns, then the song
            // title beside a 158 px box that shows the times.
            TableLayoutPanel header = new TableLayoutPanel() { Dock = DockStyle.Top, Height = 96, ColumnCount = 2, RowCount = 2,
                BackColor = Color.FromArgb(7, 24, 41), Padding = new Padding(2) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            onAir = new Label() { Dock = DockStyle.Fill, Height = 23, Text = "ON AIR", TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.FromArgb(90, 21, 22), AutoSize = false,
                Margin = new Padding(0, 0, 0, 2) };
            song = new Label() { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 12), ForeColor = Color.White, Text = "No track loaded", TextAlign = ContentAlignment.MiddleLeft };
            TableLayoutPanel timeInfoPanel = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                BackColor = Color.FromArgb(13, 39, 64), Padding = new Padding(4, 1, 4, 3), Margin = new Padding(4, 0, 0, 0) };
            timeInfoPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            timeInfoPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            timeInfoPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            totalTime = new Label() { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), ForeColor = Color.LightSkyBlue, Text = "TOTAL 00:00",
                TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, Padding = new Padding(0) };
            remainingTime = new Label() { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 13, FontStyle.Bold), ForeColor = Color.White, Text = "LEFT 00:00",
                TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, Padding = new Padding(0) };
            timeInfoPanel.Controls.Add(totalTime, 0, 0);
            timeInfoPanel.Controls.Add(remainingTime, 0, 1);
            header.Controls.Add(onAir, 0, 0);
            header.SetColumnSpan(onAir, 2);
            header.Controls.Add(song, 0, 1);
            header.Controls.Add(timeInfoPanel, 1, 1);
            time = new Label() { Dock = DockStyle.Top, Height = 20, ForeColor = Color.LightGray, Text = "00:00 / 00:00" };
            // A Maximum of 1000 means the bar's value is a position in thousandths of the track.
            position = new ProgressBar() { Dock = DockStyle.Fill, Height = 13, Maximum = 1000, Value = 0, Cursor = Cursors.Hand };
            // The deck letter comes from the title: any "B" in it, in any case, selects deck B,
            // and otherwise deck A. "PLAYER B" gives B; "PLAYER A" has no B and gives A.
            string seekDeck = title.IndexOf("B", StringComparison.OrdinalIgnoreCase) >= 0 ? "B" : "A";
            // An out parameter cannot be used inside an anonymous method, so the bar is copied
            // into a local, and the click handler captures that local.
            ProgressBar seekPosition = position;
            position.MouseClick += delegate(object sender, MouseEventArgs e) { SeekOnAirDeckFromBar(seekDeck, seekPosition, e); };
            // The row is 72 px tall: 55 px for the buttons and the slider, and 15 px for the
            // position bar below them.
            TableLayoutPanel buttonsRow = new TableLayoutPanel() { Dock = DockStyle.Bottom, Height = 72, ColumnCount = 1, RowCount = 2,
                BackColor = Color.FromArgb(6, 17, 31), Padding = new Padding(0) };
            buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttonsRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            buttonsRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 15));
            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Fill, Height = 55 };
            buttons.Controls.Add(Btn("PLAY", play, Green, 85, 39)); buttons.Controls.Add(Btn("PAUSE", pause, Color.DarkGoldenrod, 85, 39));
            buttons.Controls.Add(Btn("STOP", stop, Red, 85, 39));
            // Maximum is set before Value in the initializer, because TrackBar throws if Value is
            // outside Minimum..Maximum. Times 10, the 0..100 range is the deck's 0..1000 volume.
            volume = new TrackBar() { Minimum = 0, Maximum = 100, Value = 80, TickFrequency = 20, Width = 145 }; buttons.Controls.Add(volume);
            buttonsRow.Controls.Add(buttons, 0, 0);
            buttonsRow.Controls.Add(position, 0, 1);
            // Top-docked controls added later are docked first, so the header ends up above the
            // time line. The buttons row sits at the bottom.
            player.Controls.Add(buttonsRow);
            player.Controls.Add(time);
            player.Controls.Add(header);
            meter = new VuMeter { Dock = DockStyle.Fill };
            layout.Controls.Add(player, 0, 0);
            TableLayoutPanel meterLogo = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2,
                BackColor = Color.FromArgb(7, 24, 41), Padding = new Padding(2) };
            meterLogo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The meter column is 86 px wide with the mix control and 62 px without it; the logo
            // fills the rest.
            meterLogo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, showMixControl ? 86 : 62));
            meterLogo.Controls.Add(CreateLogoBox(DockStyle.Fill, new Padding(5)), 0, 0);
            // Only a deck built with showMixControl puts its meter in a panel shared with the mix
            // control; the other deck places the meter straight into the column.
            if (showMixControl) {
                Panel meterControl = new Panel() { Dock = DockStyle.Fill };
                meterControl.Controls.Add(meter);
                meterControl.Controls.Add(CreateMixControl());
                meterLogo.Controls.Add(meterControl, 1, 0);
            } else {
                meterLogo.Controls.Add(meter, 1, 0);
            }
            layout.Controls.Add(meterLogo, 1, 0);
            gb.Controls.Add(layout); return gb;
        }
        private Control CreateLogoBox(DockStyle dock, Padding padding) {
            // The short overload leaves the logo unstretched.
            return CreateLogoBox(dock, padding, false);
        }
        private Control CreateLogoBox(DockStyle dock, Padding padding, bool stretchLogo) {
            Image logo = null;
            // The logo is looked for in the program's base folder, not in the current working
            // directory.
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIR-PLAY-LOGO.ico.png");
            try {
                if (File.Exists(logoPath)) {
                    // Image.FromFile keeps its file open until it is disposed. Copying it into a
                    // new Bitmap and disposing the original releases the file while keeping the
                    // image.
                    using (Image loaded = Image.FromFile(logoPath))
                        logo = new Bitmap(loaded);
                }
            } catch { }
            // If the file is missing or fails to load, the empty catch leaves logo null, and the
            // LogoBox is still created with no image.
            return new LogoBox {
                Dock = dock,
                Padding = padding,
                Margin = Padding.Empty,
                Logo = logo,
                StretchLogo = stretchLogo
            };
        }
    }
}
