/*
 * Builds the main form's fixed parts and keeps the music library file in sync with its in-memory
 * lists. The builders make the station logo panel with its signal meter, section frames, the
 * database header with date, clock and exit button, the mix time selector, data grids and buttons,
 * and they store the created controls in form fields that other code later updates. The station
 * logo path is picked by the user, copied next to the executable, kept as a relative name, then
 * reloaded and persisted through SaveLibrary. LoadLibrary replaces null or out-of-range stored
 * values with defaults, and SaveLibrary writes every list and normalized setting back, logging
 * rather than throwing on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Controls;
using FenvaBex.Data;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Puts the logo and the broadcast signal meter in one column: the logo row takes all
        /// height left over after the meter's fixed 48-pixel row. Both controls are kept in fields
        /// so ReloadStationLogo and other code can reach them.
        /// </summary>
        private Control CreateStationLogoPanel()
        {
            TableLayoutPanel logoTable = new TableLayoutPanel();
            logoTable.Dock = DockStyle.Fill;
            logoTable.RowCount = 2;
            logoTable.ColumnCount = 1;
            logoTable.BackColor = Color.FromArgb(7, 24, 41);
            logoTable.Padding = new Padding(2);
            logoTable.Margin = new Padding(2);
            logoTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            logoTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            logoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            stationLogoBox = new LogoBox();
            stationLogoBox.Dock = DockStyle.Fill;
            stationLogoBox.Padding = new Padding(5);
            stationLogoBox.Margin = Padding.Empty;
            // LoadStationLogoImage returns null when no logo is set or it cannot be read, in which
            // case the box shows its placeholder text instead.
            stationLogoBox.Logo = LoadStationLogoImage();
            stationLogoBox.StretchLogo = false;
            stationLogoBox.PlaceholderText = "STATION LOGO";

            broadcastMeter = new BroadcastSignalMeter();
            broadcastMeter.Dock = DockStyle.Fill;
            broadcastMeter.Margin = new Padding(0, 2, 0, 0);

            logoTable.Controls.Add(stationLogoBox, 0, 0);
            logoTable.Controls.Add(broadcastMeter, 0, 1);
            return logoTable;
        }

        /// <summary>
        /// Returns an in-memory copy of the logo, or null if the path is empty, the file is missing
        /// or decoding fails.
        /// </summary>
        private Image LoadStationLogoImage()
        {
            string candidate = ResolveStationLogoPath();
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate)) return null;
            try
            {
                // Image.FromFile keeps the file locked while the image lives, so the pixels are
                // copied into a new Bitmap and the source is disposed, letting the file be
                // overwritten later by SelectStationLogoWithOwner.
                using (Image source = Image.FromFile(candidate))
                {
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A stored relative name such as "StationLogo.png" resolves against the application base
        /// directory, while a rooted path is used as is; an empty setting, or a path that makes the
        /// Path calls throw, yields an empty string.
        /// </summary>
        private string ResolveStationLogoPath()
        {
            if (string.IsNullOrWhiteSpace(stationLogoPath)) return string.Empty;
            try
            {
                if (Path.IsPathRooted(stationLogoPath)) return stationLogoPath;
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, stationLogoPath);
            }
            catch
            {
                return string.Empty;
            }
        }

        private void SelectStationLogo(object sender, EventArgs e)
        {
            // If the event sender is a window it owns the file dialog, otherwise the form does.
            SelectStationLogoWithOwner(sender as IWin32Window ?? this);
        }

        /// <summary>
        /// Lets the user pick an image, copies it beside the executable as "StationLogo" plus the
        /// lowercased extension, and stores only that file name so the setting survives moving the
        /// application folder.
        /// </summary>
        private void SelectStationLogoWithOwner(IWin32Window owner)
        {
            // When the feature is locked the method returns before any dialog opens or any state
            // changes.
            if (DemoFeatureLocked("Station logo branding is available in AIR PLAY PRO.")) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select station logo";
                dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    // Opening and immediately disposing the image checks that the file is a
                    // readable image; a non-image throws and lands in the catch below, so nothing
                    // is copied or saved.
                    using (Image.FromFile(dialog.FileName)) { }
                    string extension = Path.GetExtension(dialog.FileName);
                    // A file without an extension is saved under ".png".
                    if (string.IsNullOrWhiteSpace(extension)) extension = ".png";
                    string fileName = "StationLogo" + extension.ToLowerInvariant();
                    string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                    // If the user picked the file that is already the target, the copy is skipped,
                    // since copying a file onto itself would fail.
                    if (!string.Equals(MusicImportService.NormalizePath(dialog.FileName), MusicImportService.NormalizePath(target), StringComparison.OrdinalIgnoreCase))
                    {
                        // Overwrite is allowed because the target name is fixed per extension; for
                        // example, picking a second PNG replaces the earlier StationLogo.png.
                        File.Copy(dialog.FileName, target, true);
                    }
                    stationLogoPath = fileName;
                    // The image is reloaded before saving so the display already matches the path
                    // that gets persisted.
                    ReloadStationLogo();
                    SaveLibrary();
                    Say("Station logo updated");
                }
                catch (Exception ex)
                {
                    // Any failure in validation, copying or saving is logged and reported to the
                    // user; stationLogoPath stays unchanged if the failure came before it was
                    // assigned.
                    WriteRuntimeLog("NortaRex-station-logo-error.log", ex);
                    Say("Station logo could not be loaded");
                }
            }
        }

        /// <summary>
        /// Clears only the stored path; any copied logo file stays in the application folder.
        /// </summary>
        private void ClearStationLogo(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Station logo branding is available in AIR PLAY PRO.")) return;
            stationLogoPath = string.Empty;
            ReloadStationLogo();
            SaveLibrary();
            Say("Station logo cleared");
        }

        /// <summary>
        /// Does nothing before CreateStationLogoPanel has built the logo box.
        /// </summary>
        private void ReloadStationLogo()
        {
            if (stationLogoBox == null) return;
            // The old image is disposed only after the new one is assigned, so the box never holds
            // a disposed image while it paints.
            Image old = stationLogoBox.Logo;
            stationLogoBox.Logo = LoadStationLogoImage();
            if (old != null) old.Dispose();
            stationLogoBox.Invalidate();
        }

        /// <summary>
        /// Builds a 16x16 window icon from an image file beside the executable; if the file is
        /// missing or anything fails, the form keeps its current icon.
        /// </summary>
        private void ApplyWindowIcon()
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIR-PLAY-LOGO.ico.png");
            if (!File.Exists(iconPath)) return;
            IntPtr handle = IntPtr.Zero;
            try
            {
                using (Image source = Image.FromFile(iconPath))
                using (Bitmap icon = new Bitmap(16, 16))
                using (Graphics graphics = Graphics.FromImage(icon))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, new Rectangle(0, 0, 16, 16));
                    // GetHicon creates a native icon handle that Icon.FromHandle does not take
                    // ownership of, so the icon is cloned for keeping and the handle is destroyed
                    // in the finally block.
                    handle = icon.GetHicon();
                    using (Icon temporaryIcon = Icon.FromHandle(handle))
                    {
                        windowIcon = (Icon)temporaryIcon.Clone();
                        Icon = windowIcon;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (handle != IntPtr.Zero) DestroyIcon(handle);
            }
        }

        /// <summary>
        /// The selector offers 0 to 3 seconds in half-second steps, the same range LoadLibrary
        /// accepts for mixTimeSeconds.
        /// </summary>
        private Control CreateMixControl()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Bottom;
            panel.Height = 54;
            panel.BackColor = Color.FromArgb(10, 29, 49);
            Label label = new Label();
            label.Text = "MIX TIME";
            label.Dock = DockStyle.Top;
            label.Height = 20;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.ForeColor = Color.LightGray;
            label.Font = new Font("Segoe UI Semibold", 8F);
            panel.Controls.Add(label);

            mixTimeBox = new ComboBox();
            mixTimeBox.Dock = DockStyle.Bottom;
            mixTimeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mixTimeBox.Items.AddRange(new object[] { "0 sec", "0.5 sec", "1 sec", "1.5 sec", "2 sec", "2.5 sec", "3 sec" });
            // Each selection change hands the chosen entry to UpdateMixTimeFromControl.
            mixTimeBox.SelectedIndexChanged += (sender, e) => UpdateMixTimeFromControl();
            panel.Controls.Add(mixTimeBox);
            return panel;
        }

        /// <summary>
        /// Overload for callers that do not need the title label.
        /// </summary>
        private Panel Section(string title, out Panel body)
        {
            Label titleLabel;
            return Section(title, out body, out titleLabel);
        }

        /// <summary>
        /// Builds a titled frame whose body fills the space under the title; callers put their
        /// content into the returned body panel.
        /// </summary>
        private Panel Section(string title, out Panel body, out Label titleLabel)
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(4);
            panel.BackColor = Color.FromArgb(10, 29, 49);
            body = new Panel();
            body.Dock = DockStyle.Fill;
            titleLabel = new StableLabel();
            titleLabel.Text = title;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Height = 27;
            titleLabel.Font = new Font("Segoe UI Semibold", 10F);
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            titleLabel.ForeColor = Color.White;
            titleLabel.BackColor = Color.FromArgb(10, 29, 49);
            // The fill body is added before the top-docked title or header; WinForms docks
            // later-added controls first, so the body gets only the space they leave.
            panel.Controls.Add(body);
            // Only the music database section gets the wider header with exit button, date label
            // and clock; the title comparison ignores case.
            if (string.Equals(title, "MUSIC DATABASE", StringComparison.OrdinalIgnoreCase))
            {
                Panel header = new Panel();
                header.Dock = DockStyle.Top;
                header.Height = 34;
                header.BackColor = Color.FromArgb(10, 29, 49);
                header.Padding = new Padding(0, 0, 0, 3);
                libraryDateLabel = CreateLibraryDateLabel();
                Button logoutButton = Btn("EXIT / LOG OUT", ConfirmExitLogout, Color.FromArgb(242, 198, 0), 142, 29);
                logoutButton.Dock = DockStyle.Right;
                logoutButton.ForeColor = Color.Black;
                logoutButton.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold);
                logoutButton.Margin = new Padding(4, 0, 4, 0);
                Control clock = CreateClockControl();
                // Same docking order rule: the clock, added last, sits at the far right, then the
                // date label, then the exit button, and the title label fills what remains on the
                // left.
                header.Controls.Add(titleLabel);
                header.Controls.Add(logoutButton);
                header.Controls.Add(libraryDateLabel);
                header.Controls.Add(clock);
                panel.Controls.Add(header);
            }
            else
            {
                titleLabel.Dock = DockStyle.Top;
                panel.Controls.Add(titleLabel);
            }
            return panel;
        }

        /// <summary>
        /// Shows the date as it was when the header was built, in the English uppercase form, for
        /// example "TUESDAY 5 MARCH" followed by the year.
        /// </summary>
        private Label CreateLibraryDateLabel()
        {
            StableLabel label = new StableLabel();
            label.Dock = DockStyle.Right;
            label.Width = 255;
            label.Text = FormatEnglishLongDate(DateTime.Now);
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            label.ForeColor = Color.White;
            label.BackColor = Red;
            label.BorderStyle = BorderStyle.FixedSingle;
            label.AutoSize = false;
            label.Margin = new Padding(4, 0, 0, 0);
            label.UseCompatibleTextRendering = false;
            return label;
        }

        /// <summary>
        /// Leaves the form only after the user answers Yes; any other answer returns with no
        /// change.
        /// </summary>
        private void ConfirmExitLogout(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show(this, "LOG OUT", "LOG OUT", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            // The flag is set before Close so code that runs during closing can tell this exit was
            // confirmed.
            exitLogoutConfirmed = true;
            ShutdownAudioForExit();
            Close();
        }

        /// <summary>
        /// Stops the timers and fade first so no tick starts new playback while the players are
        /// being stopped and closed.
        /// </summary>
        private void ShutdownAudioForExit()
        {
            // Shutdown errors are swallowed so a failing audio device cannot stop the form from
            // closing.
            try
            {
                if (timer != null) timer.Stop();
                if (fadeTimer != null) fadeTimer.Stop();
                fading = false;
                monitorAudio.Stop();
                audio.Stop("A/B");
                audio.Stop(BroadcastPlayer);
                audio.CloseAll();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Day names are indexed by DayOfWeek, which starts at Sunday as 0; the month index is
        /// clamped to 0 through 11, so month 3 reads the third name.
        /// </summary>
        private static string FormatGreekLongDate(DateTime date)
        {
            string[] days = new string[] { "ΚΥΡΙΑΚΗ", "ΔΕΥΤΕΡΑ", "ΤΡΙΤΗ", "ΤΕΤΑΡΤΗ", "ΠΕΜΠΤΗ", "ΠΑΡΑΣΚΕΥΗ", "ΣΑΒΒΑΤΟ" };
            string[] months = new string[] { "ΙΑΝΟΥΑΡΙΟΥ", "ΦΕΒΡΟΥΑΡΙΟΥ", "ΜΑΡΤΙΟΥ", "ΑΠΡΙΛΙΟΥ", "ΜΑΙΟΥ", "ΙΟΥΝΙΟΥ", "ΙΟΥΛΙΟΥ", "ΑΥΓΟΥΣΤΟΥ", "ΣΕΠΤΕΜΒΡΙΟΥ", "ΟΚΤΩΒΡΙΟΥ", "ΝΟΕΜΒΡΙΟΥ", "ΔΕΚΕΜΒΡΙΟΥ" };
            return days[(int)date.DayOfWeek] + " " + date.Day + " " + months[Math.Max(0, Math.Min(11, date.Month - 1))] + " " + date.Year;
        }

        /// <summary>
        /// Same scheme as the Greek form: Wednesday with day 14 in December gives "WEDNESDAY 14
        /// DECEMBER" followed by the year.
        /// </summary>
        private static string FormatEnglishLongDate(DateTime date)
        {
            string[] days = new string[] { "SUNDAY", "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY", "SATURDAY" };
            string[] months = new string[] { "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE", "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER" };
            return days[(int)date.DayOfWeek] + " " + date.Day + " " + months[Math.Max(0, Math.Min(11, date.Month - 1))] + " " + date.Year;
        }

        /// <summary>
        /// Creates a read-only, multi-select, full-row grid with fixed row height and no user
        /// resizing, so rows stay uniform however the content changes.
        /// </summary>
        private DataGridView CreateGrid()
        {
            StableDataGridView grid = new StableDataGridView();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.BackgroundColor = Color.FromArgb(7, 24, 41);
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            // New rows take FixedGridRowHeight from the template; LockGridRowHeight reapplies it
            // to rows that already exist.
            grid.RowTemplate.Height = FixedGridRowHeight;
            grid.RowTemplate.Resizable = DataGridViewTriState.False;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(22, 68, 105);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.BackColor = Color.FromArgb(10, 31, 52);
            grid.DefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(17, 101, 157);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.AlternatingRowsDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(13, 39, 64);
            grid.GridColor = Color.FromArgb(8, 32, 55);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            return grid;
        }

        /// <summary>
        /// Recolors a grid made by CreateGrid with the queue palette; a null grid is ignored.
        /// </summary>
        private static void ApplyQueueGridTheme(DataGridView grid)
        {
            if (grid == null) return;
            grid.BackgroundColor = QueueDarkBlue;
            grid.GridColor = Color.FromArgb(3, 18, 36);
            grid.DefaultCellStyle.BackColor = QueueDarkBlue;
            grid.DefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(15, 82, 137);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = QueueDarkBlueAlt;
            grid.ColumnHeadersDefaultCellStyle.BackColor = QueueDarkBlueHeader;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = QueueDarkBlueHeader;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        }

        private static void LockGridRowHeight(DataGridViewRow row)
        {
            if (row == null) return;
            row.Height = FixedGridRowHeight;
            row.Resizable = DataGridViewTriState.False;
        }

        /// <summary>
        /// Base button factory; the overloads and cell helpers all start from it and then change
        /// size, docking or font.
        /// </summary>
        private Button Btn(string text, EventHandler click, Color color, int width, int height)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = height;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = color;
            b.ForeColor = Color.White;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI Semibold", 8.5F);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Default button size is 115 by 34 pixels.
        /// </summary>
        private Button Btn(string text, EventHandler click, Color color)
        {
            return Btn(text, click, color, 115, 34);
        }

        /// <summary>
        /// The width and height given here are overridden in practice by Fill docking inside the
        /// table cell.
        /// </summary>
        private Button AddButtonCell(TableLayoutPanel table, string text, EventHandler click, Color color, int column, int row)
        {
            Button b = Btn(text, click, color, 100, 28);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
            table.Controls.Add(b, column, row);
            return b;
        }

        private Button AddButtonCellSpan(TableLayoutPanel table, string text, EventHandler click, Color color, int column, int row, int columnSpan)
        {
            Button b = Btn(text, click, color, 100, 28);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
            table.Controls.Add(b, column, row);
            // Spanning is set after the add, since the button must be in the table for
            // SetColumnSpan to place it.
            table.SetColumnSpan(b, columnSpan);
            return b;
        }

        private Button ModeButton(string text, EventHandler click, Color color)
        {
            Button b = Btn(text, click, color, 100, 32);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
            return b;
        }

        /// <summary>
        /// Splits the time into an hours:minutes label and a separate seconds label in a 47-pixel
        /// column, and stores both starting texts in lastClockText and lastClockSecondsText.
        /// </summary>
        private Control CreateClockControl()
        {
            DateTime now = DateTime.Now;
            lastClockText = now.ToString("HH:mm");
            lastClockSecondsText = ":" + now.ToString("ss");
            Panel holder = new Panel();
            holder.Dock = DockStyle.Right;
            holder.Width = 142;
            holder.BackColor = Color.FromArgb(7, 24, 41);
            holder.Margin = new Padding(4, 0, 0, 0);
            holder.Padding = new Padding(0);

            TableLayoutPanel clockLayout = new TableLayoutPanel();
            clockLayout.Dock = DockStyle.Fill;
            clockLayout.ColumnCount = 2;
            clockLayout.RowCount = 1;
            clockLayout.BackColor = Color.FromArgb(7, 24, 41);
            clockLayout.Margin = new Padding(0);
            clockLayout.Padding = new Padding(0);
            clockLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            clockLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 47F));
            clockLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            clockLabel = new StableLabel();
            clockLabel.Dock = DockStyle.Fill;
            clockLabel.Text = lastClockText;
            clockLabel.ForeColor = Color.DeepSkyBlue;
            clockLabel.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);
            clockLabel.TextAlign = ContentAlignment.MiddleRight;
            clockLabel.BorderStyle = BorderStyle.None;
            clockLabel.BackColor = Color.FromArgb(7, 24, 41);
            clockLabel.Margin = new Padding(0);
            clockLabel.Padding = new Padding(0, 2, 0, 2);
            clockLabel.AutoSize = false;
            clockLabel.UseCompatibleTextRendering = false;
            clockLabel.FlatStyle = FlatStyle.Flat;

            clockSecondsLabel = new StableLabel();
            clockSecondsLabel.Dock = DockStyle.Fill;
            clockSecondsLabel.Text = lastClockSecondsText;
            clockSecondsLabel.ForeColor = Color.DeepSkyBlue;
            clockSecondsLabel.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);
            clockSecondsLabel.TextAlign = ContentAlignment.MiddleLeft;
            clockSecondsLabel.BorderStyle = BorderStyle.None;
            clockSecondsLabel.BackColor = Color.FromArgb(7, 24, 41);
            clockSecondsLabel.Margin = new Padding(0);
            clockSecondsLabel.Padding = new Padding(0, 2, 0, 2);
            clockSecondsLabel.AutoSize = false;
            clockSecondsLabel.UseCompatibleTextRendering = false;
            clockSecondsLabel.FlatStyle = FlatStyle.Flat;

            clockLayout.Controls.Add(clockLabel, 0, 0);
            clockLayout.Controls.Add(clockSecondsLabel, 1, 0);
            holder.Controls.Add(clockLayout);
            return holder;
        }

        /// <summary>
        /// Replaces every in-memory collection and setting from the library store, falling back to
        /// defaults when there is no file or loading throws.
        /// </summary>
        private void LoadLibrary()
        {
            LibraryState state;
            try { state = store.Exists() ? store.Load() : CreateDefaultState(); }
            catch (Exception ex) { WriteRuntimeLog("NortaRex-library-load-error.log", ex); state = CreateDefaultState(); }
            songs = state.Songs ?? new List<Song>();
            carts = state.Carts ?? new List<CartItem>();
            queue = new BindingList<PlaylistTrack>(state.Playlist ?? new List<PlaylistTrack>());
            // Only the first 25 history entries are kept.
            history = (state.History ?? new List<PlaylistTrack>()).Take(25).ToList();
            scheduleRules = state.ScheduleRules ?? new List<ScheduleRule>();
            spots = state.Spots ?? new List<SpotItem>();
            spotSchedules = state.SpotSchedules ?? new List<SpotScheduleItem>();
            programLists = state.ProgramLists ?? new List<ProgramListItem>();
            programSchedules = state.ProgramSchedules ?? new List<ProgramScheduleItem>();
            // A missing or empty category list is replaced by the full default category set.
            categories = state.Categories == null || state.Categories.Count == 0 ? new List<string>(RadioCategories.All) : state.Categories;
            EnsureNowCategory();
            broadcastSettings = NormalizeBroadcastSettings(state.BroadcastSettings);
            autoDjSettings = NormalizeAutoDjSettings(state.AutoDjSettings);
            monitorSettings = NormalizeMonitorSettings(state.MonitorSettings);
            // The output device is set after the monitor settings are normalized, so the audio
            // engine gets cleaned values.
            audio.SetOutputDevice(monitorSettings.MainDeviceId, monitorSettings.MainDeviceName, monitorSettings.AudioEngineMode);
            startupMode = NormalizeStartupMode(state.StartupMode);
            stationLogoPath = state.StationLogoPath ?? string.Empty;
            commercialSpotMode = NormalizeCommercialSpotMode(state.CommercialSpotMode);
            // Mix times outside 0 to 3 seconds fall back to 2; for example, a stored 5 becomes 2.
            mixTimeSeconds = state.MixTimeSeconds < 0 || state.MixTimeSeconds > 3 ? 2 : state.MixTimeSeconds;
            // Demo restrictions run before carts are padded, so the padding below still brings the
            // list up to 12.
            ApplyDemoLibraryRestrictions();
            while (carts.Count < 12) carts.Add(new CartItem { Number = carts.Count + 1, Name = "JINGLE " + (carts.Count + 1), Category = RadioCategories.Jingles });
            // The auto queue is configured only after autoDjSettings has been normalized above.
            autoQueue.ApplySettings(autoDjSettings);
            SeedAutoQueueRecentHistory();
        }

        /// <summary>
        /// Writes every list and setting back, using empty or default values for any field that is
        /// null; failures are logged and do not reach the caller.
        /// </summary>
        private void SaveLibrary()
        {
            try
            {
                // The queue is copied to a plain list, and settings are normalized again on the
                // way out, so the file holds the same cleaned values LoadLibrary produces.
                store.Save(new LibraryState
                {
                    Songs = songs ?? new List<Song>(), Carts = carts ?? new List<CartItem>(), Playlist = queue == null ? new List<PlaylistTrack>() : queue.ToList(), History = history ?? new List<PlaylistTrack>(), ScheduleRules = scheduleRules ?? new List<ScheduleRule>(), Spots = spots ?? new List<SpotItem>(), SpotSchedules = spotSchedules ?? new List<SpotScheduleItem>(), ProgramLists = programLists ?? new List<ProgramListItem>(), ProgramSchedules = programSchedules ?? new List<ProgramScheduleItem>(), Categories = categories ?? new List<string>(RadioCategories.All),
                    BroadcastSettings = NormalizeBroadcastSettings(broadcastSettings),
                    AutoDjSettings = NormalizeAutoDjSettings(autoDjSettings),
                    MonitorSettings = NormalizeMonitorSettings(monitorSettings),
                    StartupMode = NormalizeStartupMode(startupMode),
                    StationLogoPath = stationLogoPath ?? string.Empty,
                    CommercialSpotMode = NormalizeCommercialSpotMode(commercialSpotMode),
                    MixTimeSeconds = mixTimeSeconds
                });
            }
            catch (Exception ex) { WriteRuntimeLog("NortaRex-save-error.log", ex); }
        }

        /// <summary>
        /// Starting library with empty lists, all default categories and settings, a 2-second mix
        /// time and the first 6 cart items from the database; LoadLibrary later pads the carts to
        /// 12.
        /// </summary>
        private LibraryState CreateDefaultState()
        {
            return new LibraryState
            {
                Songs = new List<Song>(), Carts = database.GetCartItems().Take(6).ToList(), Playlist = new List<PlaylistTrack>(), History = new List<PlaylistTrack>(), ScheduleRules = new List<ScheduleRule>(), Spots = new List<SpotItem>(), SpotSchedules = new List<SpotScheduleItem>(), ProgramLists = new List<ProgramListItem>(), ProgramSchedules = new List<ProgramScheduleItem>(), Categories = new List<string>(RadioCategories.All), BroadcastSettings = BroadcastSettings.Default(), AutoDjSettings = AutoDjSettings.Default(), MonitorSettings = MonitorSettings.Default(), StartupMode = StartupModeAuto, StationLogoPath = string.Empty, MixTimeSeconds = 2.0
            };
        }
    }
}
