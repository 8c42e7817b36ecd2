/*
 * Settings loaded for the main form are normalized into a fixed set of mode values, a demo cap is
 * enforced on the music library, and music and spot files are added to or removed from the
 * library. Each Normalize method maps free-form or missing text to one of its mode constants, and
 * the matching Label method runs the same normalization before choosing display text. Import
 * handlers first ask for a category and check remaining demo slots, then add entries, save the
 * library, refresh the grids, queue the new songs and report in the status bar. Removal handlers
 * gather the affected file paths first, release and dequeue them, then save and refill the queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Data;
using FenvaBex.Forms;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Keeps at most DemoMaxMusicTracks non-spot songs in list order, then appends every
        /// spot-category song after them, so spots are never cut and nulls are dropped. It then
        /// empties the queue, trims history and resets the broadcast, startup, logo, auto cue and
        /// audio engine settings to fixed values.
        /// </summary>
        private void ApplyDemoLibraryRestrictions()
        {
            if (songs == null) songs = new List<Song>();

            var music = songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category)).Take(DemoMaxMusicTracks).ToList();
            var existingSpots = songs.Where(song => song != null && RadioCategories.IsSpots(song.Category)).ToList();
            songs = music.Concat(existingSpots).ToList();

            queue = new BindingList<PlaylistTrack>();
            // Take(25) keeps the first 25 entries in stored list order, whichever end of the list
            // the recent plays are on.
            history = history == null ? new List<PlaylistTrack>() : history.Take(25).ToList();

            // Default() replaces the previous broadcast object, so nothing from loaded broadcast
            // settings survives; slots are cleared only when Default supplied a list.
            broadcastSettings = BroadcastSettings.Default();
            broadcastSettings.UseSchedule = false;
            broadcastSettings.StreamUrl = string.Empty;
            if (broadcastSettings.ScheduleSlots != null) broadcastSettings.ScheduleSlots.Clear();

            startupMode = "AUTO";
            stationLogoPath = string.Empty;
            // Normalizing first turns a null autoDjSettings into defaults, so the assignment on
            // the next line cannot hit null; the same holds for monitorSettings below.
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            autoDjSettings.AutoCueMode = "OFF";
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            monitorSettings.AudioEngineMode = AudioEngineWindowsSafe;
        }

        /// <summary>
        /// Adds the NOW category once, matching existing names through RadioCategories.Same. It is
        /// inserted just before the first spots category so spots stay after it, or appended when
        /// there is none.
        /// </summary>
        private void EnsureNowCategory()
        {
            if (categories == null) categories = new List<string>();

            bool hasNow = categories.Any(category => RadioCategories.Same(category, "NOW"));
            if (hasNow) return;

            int spotsIndex = categories.FindIndex(category => RadioCategories.IsSpots(category));
            if (spotsIndex >= 0) categories.Insert(spotsIndex, "NOW");
            else categories.Add("NOW");
        }

        /// <summary>
        /// A null input becomes the defaults. An unset (MinValue) start date becomes today and an
        /// unset end date the start date, and the end date is raised to the start when it falls earlier by date. Example: start on the 10th, end on
        /// the 8th gives an end on the 10th.
        /// </summary>
        private static BroadcastSettings NormalizeBroadcastSettings(BroadcastSettings settings)
        {
            // The settings object is changed in place and the same instance is returned when it is
            // not null. Blank start and end times widen the window to the whole day, 00:00 to
            // 23:59.
            BroadcastSettings value = settings ?? BroadcastSettings.Default();
            if (value.StartDate == DateTime.MinValue) value.StartDate = DateTime.Today;
            if (value.EndDate == DateTime.MinValue) value.EndDate = value.StartDate;
            if (value.EndDate.Date < value.StartDate.Date) value.EndDate = value.StartDate;
            if (string.IsNullOrWhiteSpace(value.StartTime)) value.StartTime = "00:00";
            if (string.IsNullOrWhiteSpace(value.EndTime)) value.EndTime = "23:59";
            if (value.ScheduleSlots == null) value.ScheduleSlots = new List<BroadcastScheduleSlot>();
            // Each slot time is parsed and reformatted; an unparsable start falls back to midnight
            // and an unparsable end to 23:59, while null slots are left in the list.
            foreach (BroadcastScheduleSlot slot in value.ScheduleSlots)
            {
                if (slot == null) continue;
                slot.Day = NormalizeBroadcastScheduleDay(slot.Day);
                slot.StartTime = FormatBroadcastScheduleTime(ParseBroadcastTime(slot.StartTime, new TimeSpan(0, 0, 0)));
                slot.EndTime = FormatBroadcastScheduleTime(ParseBroadcastTime(slot.EndTime, new TimeSpan(23, 59, 0)));
            }
            return value;
        }

        private static string NormalizeStartupMode(string mode)
        {
            // Trimmed and uppercased before comparing, so " manual " matches the manual constant;
            // anything other than manual or broadcast, including null, becomes auto.
            string value = string.IsNullOrWhiteSpace(mode) ? StartupModeAuto : mode.Trim().ToUpperInvariant();
            if (value == StartupModeManual) return StartupModeManual;
            if (value == StartupModeBroadcast) return StartupModeBroadcast;
            return StartupModeAuto;
        }

        private static string StartupModeLabel(string mode)
        {
            // Auto mode is shown as "AUTO RELIEF 28"; the other two modes show their constant
            // text.
            string value = NormalizeStartupMode(mode);
            if (value == StartupModeManual) return StartupModeManual;
            if (value == StartupModeBroadcast) return StartupModeBroadcast;
            return "AUTO RELIEF 28";
        }

        private static string NormalizeCommercialSpotMode(string mode)
        {
            // Only the exact-time constant is kept; blank or unknown text becomes after-song.
            string value = string.IsNullOrWhiteSpace(mode) ? CommercialSpotModeAfterSong : mode.Trim().ToUpperInvariant();
            if (value == CommercialSpotModeExactTime) return CommercialSpotModeExactTime;
            return CommercialSpotModeAfterSong;
        }

        private static string CommercialSpotModeLabel(string mode)
        {
            string value = NormalizeCommercialSpotMode(mode);
            if (value == CommercialSpotModeExactTime) return "EXACT TIME";
            return "AFTER SONG";
        }

        private bool CommercialSpotsWaitForSong()
        {
            // True for an unset or unknown mode too, since normalization defaults to after-song.
            return NormalizeCommercialSpotMode(commercialSpotMode) == CommercialSpotModeAfterSong;
        }

        private static AutoDjSettings NormalizeAutoDjSettings(AutoDjSettings settings)
        {
            // Fills invalid values in place: artist separation of zero or less becomes 10, repeat
            // limit of zero or less becomes 3, and song separation below
            // MinimumSongSeparationMinutes is raised to that minimum, so a saved 0 comes back as
            // the minimum.
            AutoDjSettings value = settings ?? AutoDjSettings.Default();
            if (value.ArtistSeparationMinutes <= 0) value.ArtistSeparationMinutes = 10;
            if (value.SongSeparationMinutes < MinimumSongSeparationMinutes) value.SongSeparationMinutes = MinimumSongSeparationMinutes;
            if (value.CategoryRepeatLimit <= 0) value.CategoryRepeatLimit = 3;
            value.AutoCueMode = NormalizeAutoCueMode(value.AutoCueMode);
            return value;
        }

        private static MonitorSettings NormalizeMonitorSettings(MonitorSettings settings)
        {
            MonitorSettings value = settings ?? MonitorSettings.Default();
            // Null device ids become empty strings and blank device names become "Windows
            // Default".
            if (value.MainDeviceId == null) value.MainDeviceId = string.Empty;
            if (value.MonitorDeviceId == null) value.MonitorDeviceId = string.Empty;
            if (string.IsNullOrWhiteSpace(value.MainDeviceName)) value.MainDeviceName = "Windows Default";
            if (string.IsNullOrWhiteSpace(value.MonitorDeviceName)) value.MonitorDeviceName = "Windows Default";
            value.AudioEngineMode = NormalizeAudioEngineMode(value.AudioEngineMode);
            value.MixCurve = NormalizeMixCurve(value.MixCurve);
            // Blankness is captured before normalization, because normalizing fills in classic and
            // the missing value could no longer be seen; only settings saved without a level mode
            // get the safety limiter forced on.
            bool missingLevel = string.IsNullOrWhiteSpace(value.AutoLevelMode);
            value.AutoLevelMode = NormalizeAutoLevelMode(value.AutoLevelMode);
            if (missingLevel) value.SafetyLimiter = true;
            return value;
        }

        private static string NormalizeMixCurve(string value)
        {
            // Input is trimmed and uppercased, and spaces become underscores before matching. A bare
            // CLASSIC is also accepted as classic linear; anything else becomes smooth radio.
            string mode = string.IsNullOrWhiteSpace(value) ? MixCurveSmoothRadio : value.Trim().ToUpperInvariant().Replace(" ", "_");
            if (mode == MixCurveClassicLinear || mode == "CLASSIC") return MixCurveClassicLinear;
            return MixCurveSmoothRadio;
        }

        private static string MixCurveLabel(string value)
        {
            return NormalizeMixCurve(value) == MixCurveClassicLinear ? "CLASSIC LINEAR" : "SMOOTH RADIO";
        }

        private static string NormalizeAudioEngineMode(string value)
        {
            return AudioEngineWindowsSafe;
        }

        private static string AudioEngineLabel(string value)
        {
            return "WINDOWS SAFE";
        }

        private static string NormalizeAutoLevelMode(string value)
        {
            // Aliases are accepted: SOFT maps to classic and PROCESSORLITE to processor lite;
            // blank or unknown text becomes classic.
            string mode = string.IsNullOrWhiteSpace(value) ? AutoLevelClassic : value.Trim().ToUpperInvariant().Replace(" ", "_");
            if (mode == AutoLevelOff) return AutoLevelOff;
            if (mode == "SOFT" || mode == AutoLevelClassic) return AutoLevelClassic;
            if (mode == AutoLevelProcessorLite || mode == "PROCESSORLITE") return AutoLevelProcessorLite;
            if (mode == AutoLevelRadio) return AutoLevelRadio;
            return AutoLevelClassic;
        }

        private static string AutoLevelLabel(string value)
        {
            // Processor lite is shown with a space and off as "OFF"; radio and classic show their
            // constant text.
            string mode = NormalizeAutoLevelMode(value);
            if (mode == AutoLevelOff) return "OFF";
            if (mode == AutoLevelProcessorLite) return "PROCESSOR LITE";
            if (mode == AutoLevelRadio) return AutoLevelRadio;
            return AutoLevelClassic;
        }

        private static string NormalizeAutoCueMode(string mode)
        {
            // Blank or unrecognized text becomes safe auto; SAFE AUTO with a space turns into
            // SAFE_AUTO before matching.
            string value = string.IsNullOrWhiteSpace(mode) ? AutoCueModeSafeAuto : mode.Trim().ToUpperInvariant().Replace(" ", "_");
            if (value == AutoCueModeOff) return AutoCueModeOff;
            if (value == AutoCueModeAuto) return AutoCueModeAuto;
            if (value == "SAFEAUTO") return AutoCueModeSafeAuto;
            return AutoCueModeSafeAuto;
        }

        private static string AutoCueModeLabel(string mode)
        {
            // "OFF - full songs" is the same text ImportFiles shows when no cue scan runs.
            string value = NormalizeAutoCueMode(mode);
            if (value == AutoCueModeOff) return "OFF - full songs";
            if (value == AutoCueModeAuto) return "AUTO";
            return "SAFE AUTO";
        }

        /// <summary>
        /// Tells autoQueue about non-spot history tracks that started within the song separation
        /// window, so separation applies to plays from before this session. With a 60-minute
        /// window, a track from 40 minutes ago is remembered and one from 70 minutes ago is
        /// skipped.
        /// </summary>
        private void SeedAutoQueueRecentHistory()
        {
            if (history == null || autoQueue == null) return;
            DateTime now = DateTime.Now;
            // The window is never below MinimumSongSeparationMinutes, even with null settings or a
            // smaller saved value.
            int separationMinutes = Math.Max(MinimumSongSeparationMinutes, autoDjSettings == null ? MinimumSongSeparationMinutes : autoDjSettings.SongSeparationMinutes);
            foreach (PlaylistTrack track in history)
            {
                if (track == null || IsSpotTrack(track)) continue;
                DateTime playedAt;
                if (!TryResolveHistoryTime(track.StartTime, now, out playedAt)) continue;
                double minutes = now.Subtract(playedAt).TotalMinutes;
                // Negative minutes occur when the resolved start lies up to five minutes ahead of
                // now; such tracks are skipped.
                if (minutes < 0 || minutes >= separationMinutes) continue;
                autoQueue.RememberPlayed(track, playedAt);
            }
        }

        /// <summary>
        /// History keeps only a time of day, so it is placed on today's date and moved back one day
        /// when it lands more than five minutes after now. At 00:10, "23:50" resolves to yesterday
        /// 23:50, 20 minutes ago, while "00:13" stays today. Unparsable text returns false with
        /// MinValue.
        /// </summary>
        private static bool TryResolveHistoryTime(string startTime, DateTime now, out DateTime playedAt)
        {
            playedAt = DateTime.MinValue;
            TimeSpan time;
            if (!TimeSpan.TryParse(startTime, out time)) return false;
            playedAt = now.Date.Add(time);
            if (playedAt > now.AddMinutes(5)) playedAt = playedAt.AddDays(-1);
            return true;
        }

        /// <summary>
        /// Overwrites the named file with the full exception text in the application directory,
        /// falling back to the temp directory; failure in both places is swallowed so this method
        /// never throws.
        /// </summary>
        private static void WriteRuntimeLog(string fileName, Exception ex)
        {
            try
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), ex.ToString());
            }
            catch
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), ex.ToString()); } catch { }
            }
        }

        private void Say(string message)
        {
            status.Text = message;
        }

        /// <summary>
        /// Milliseconds as mm:ss, e.g. 205000 gives "03:25". A negative value gives "00:00".
        /// </summary>
        private static string Format(int milliseconds)
        {
            // Integer division drops leftover milliseconds, so 1999 gives "00:01"; minutes are not
            // capped, so 3600000 gives "60:00".
            int seconds = Math.Max(0, milliseconds) / 1000;
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// The MIX TIME item text for a value: 0 gives "0 sec", 2.5 gives "2.5 sec".
        /// </summary>
        private static string FormatMixTime(double seconds)
        {
            // Invariant culture keeps a dot as the decimal separator on every locale, matching the
            // combo box item text.
            return seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " sec";
        }

        private static string Safe(string value)
        {
            // Null becomes an empty string; other text is lowercased with invariant rules.
            return value == null ? string.Empty : value.ToLowerInvariant();
        }

        /// <summary>
        /// Refreshes the category filter, then selects the mix time item that matches the loaded
        /// value.
        /// </summary>
        private void ApplyLoadedSettingsToUi()
        {
            RefreshCategoryFilter();
            if (mixTimeBox != null)
            {
                mixTimeBox.SelectedItem = FormatMixTime(mixTimeSeconds);
                // A value with no matching item leaves SelectedIndex at -1, so the selection falls
                // back to "2 sec".
                if (mixTimeBox.SelectedIndex < 0) mixTimeBox.SelectedItem = "2 sec";
            }
        }

        /// <summary>
        /// The demo check applies only when the chosen category is not spots, so spot folders can
        /// always be added. Spot folders go to ImportSpotFolder, which ignores the scan option.
        /// </summary>
        private void AddFolder(object sender, EventArgs e)
        {
            using (CategorySelectionForm categoryForm = new CategorySelectionForm())
            {
                if (categoryForm.ShowDialog(this) != DialogResult.OK) return;
                if (!RadioCategories.IsSpots(categoryForm.SelectedCategory) && DemoRemainingMusicSlots() <= 0)
                {
                    ShowDemoLimited("Demo limit: 100 songs maximum.");
                    return;
                }

                bool scanStartEndAfterImport = false;
                using (FolderImportOptionsForm optionsForm = new FolderImportOptionsForm(scanStartEndAfterImport))
                {
                    if (optionsForm.ShowDialog(this) != DialogResult.OK) return;
                    if (RadioCategories.IsSpots(categoryForm.SelectedCategory)) ImportSpotFolder(optionsForm.SelectedFolder);
                    else ImportFiles(optionsForm.SelectedFolder, categoryForm.SelectedCategory, optionsForm.ScanStartEndAfterImport);
                }
            }
        }

        /// <summary>
        /// Each chosen file goes through AddSingleSpot or AddSingleFile; AddSingleFile checks demo
        /// slots again per file, so a large selection stops adding music once the cap is hit, and
        /// count covers only files actually added. Spots are not collected in importedSongs, so
        /// they are never queued or cue-marked here.
        /// </summary>
        private void AddSongs(object sender, EventArgs e)
        {
            using (CategorySelectionForm categoryForm = new CategorySelectionForm())
            {
                if (categoryForm.ShowDialog(this) != DialogResult.OK) return;
                if (!RadioCategories.IsSpots(categoryForm.SelectedCategory) && DemoRemainingMusicSlots() <= 0)
                {
                    ShowDemoLimited("Demo limit: 100 songs maximum.");
                    return;
                }

                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Multiselect = true;
                    dialog.Filter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;

                    int count = 0;
                    List<Song> importedSongs = new List<Song>();
                    foreach (string file in dialog.FileNames)
                    {
                        if (RadioCategories.IsSpots(categoryForm.SelectedCategory))
                        {
                            if (AddSingleSpot(file)) count++;
                        }
                        else
                        {
                            Song imported = AddSingleFile(file, categoryForm.SelectedCategory);
                            if (imported != null)
                            {
                                count++;
                                importedSongs.Add(imported);
                            }
                        }
                    }

                    bool scanAfterSelectedFiles = ShouldScanAfterImport(true);
                    // Marking runs before SaveLibrary so the saved cue fields already hold the
                    // full-song values.
                    if (!scanAfterSelectedFiles) MarkSongsImportedAsFullLength(importedSongs);
                    SaveLibrary();
                    RefreshCategoryFilter();
                    RefreshLibrary();
                    QueueNewEntriesFirst(importedSongs);
                    if (scanAfterSelectedFiles) StartAutoCueScan(importedSongs, "new songs");
                    Say("Added " + count + " files | Auto cue: " + AutoCueModeLabel(autoDjSettings == null ? null : autoDjSettings.AutoCueMode));
                }
            }
        }

        /// <summary>
        /// New ids start one above the current maximum, or at 1 for an empty library. The
        /// importer's results are cut to the remaining demo slots and the rest dropped: with 3
        /// slots left and 10 songs found, 3 are added and a dialog reports 3.
        /// </summary>
        private void ImportFiles(string folder, string category, bool scanStartEndAfterImport)
        {
            int nextId = songs.Count == 0 ? 1 : songs.Max(s => s.Id) + 1;
            ImportResult result = importer.ImportFolder(folder, songs, nextId);
            int remainingSlots = DemoRemainingMusicSlots();
            // Max(0, …) keeps Take from receiving a negative count when the library is already
            // over the cap.
            List<Song> imported = result.ImportedSongs.Take(Math.Max(0, remainingSlots)).ToList();
            foreach (Song song in imported)
            {
                song.Category = category;
                songs.Add(song);
            }

            List<Song> importedMusic = imported.Where(song => !RadioCategories.IsSpots(song.Category)).ToList();
            bool scan = ShouldScanAfterImport(scanStartEndAfterImport);
            if (!scan) MarkSongsImportedAsFullLength(importedMusic);
            SaveLibrary();
            RefreshCategoryFilter();
            RefreshLibrary();
            QueueNewEntriesFirst(importedMusic);
            if (scan) StartAutoCueScan(importedMusic, "new folder");
            if (result.ImportedSongs.Count > imported.Count)
            {
                ShowDemoLimited("Demo imported only " + imported.Count + " songs. Limit: 100 songs.");
            }
            // When no scan runs, the status shows "OFF - full songs" instead of the configured
            // auto cue mode.
            Say("Added " + imported.Count + " tracks to " + category + " | Auto cue: " + (scan ? AutoCueModeLabel(autoDjSettings == null ? null : autoDjSettings.AutoCueMode) : "OFF - full songs"));
        }

        private int DemoMusicCount()
        {
            return songs == null ? 0 : songs.Count(song => song != null && !RadioCategories.IsSpots(song.Category));
        }

        private int DemoRemainingMusicSlots()
        {
            // Clamped at zero, so a library already holding more music than the cap reports 0
            // rather than a negative number.
            return Math.Max(0, DemoMaxMusicTracks - DemoMusicCount());
        }

        private void ShowDemoLimited(string message)
        {
            // Shows a modal information box, then repeats the same text in the status bar.
            MessageBox.Show(this, message, VersionTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Say(message);
        }

        private bool DemoFeatureLocked(string message)
        {
            ShowDemoLimited(message);
            return true;
        }

        private bool ShouldScanAfterImport(bool scanStartEndAfterImport)
        {
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            return false;
        }

        /// <summary>
        /// Clears cue points and level readings on each non-spot song, marks it scanned with a
        /// full-song status while AudioLevelScanned stays false, then passes it to
        /// ApplyCueToExistingQueue.
        /// </summary>
        private void MarkSongsImportedAsFullLength(IEnumerable<Song> tracks)
        {
            if (tracks == null) return;
            foreach (Song song in tracks)
            {
                if (song == null || RadioCategories.IsSpots(song.Category)) continue;
                song.CueStartMilliseconds = 0;
                song.CueEndMilliseconds = 0;
                song.AutoCueScanned = true;
                song.AutoCueStatus = "AUTO CUE OFF - FULL SONG";
                song.AudioLevelScanned = false;
                song.AudioLevelRms = 0;
                song.AudioPeakLevel = 0;
                ApplyCueToExistingQueue(song);
            }
        }

        /// <summary>
        /// Adds every audio file in the folder as a spot with no demo cap, then saves and reports
        /// the count; the library grid and category filter are not refreshed here.
        /// </summary>
        private void ImportSpotFolder(string folder)
        {
            int added = 0;
            foreach (string file in EnumerateAudioFiles(folder))
            {
                if (AddSingleSpot(file)) added++;
            }
            SaveLibrary();
            Say("Added " + added + " spots");
        }

        /// <summary>
        /// Returns null when no demo slot is left or when the path, after NormalizePath and
        /// ignoring case, is already in the library. Otherwise the song gets an id one above the
        /// current maximum and is added with the given category.
        /// </summary>
        private Song AddSingleFile(string file, string category)
        {
            if (DemoRemainingMusicSlots() <= 0) return null;

            string normalized = MusicImportService.NormalizePath(file);
            if (songs.Any(s => string.Equals(MusicImportService.NormalizePath(s.FileName), normalized, StringComparison.OrdinalIgnoreCase))) return null;

            Song song = MusicImportService.CreateSongFromFile(file, songs.Count == 0 ? 1 : songs.Max(s => s.Id) + 1);
            song.Category = category;
            songs.Add(song);
            return song;
        }

        /// <summary>
        /// Duplicates are checked against spots only, by normalized path ignoring case. A new spot
        /// gets client "SPOT", its file name without extension as title, duration "00:00" and
        /// active state.
        /// </summary>
        private bool AddSingleSpot(string file)
        {
            string normalized = MusicImportService.NormalizePath(file);
            if (spots.Any(s => string.Equals(MusicImportService.NormalizePath(s.FileName), normalized, StringComparison.OrdinalIgnoreCase))) return false;

            spots.Add(new SpotItem
            {
                Id = spots.Count == 0 ? 1 : spots.Max(s => s.Id) + 1,
                Client = "SPOT",
                Title = Path.GetFileNameWithoutExtension(file),
                FileName = file,
                Duration = "00:00",
                Active = true
            });
            return true;
        }

        private IEnumerable<Song> SelectedSongs()
        {
            // Rows are ordered by grid index, since SelectedRows otherwise follows selection
            // order; rows whose Tag is not a Song are skipped. The query is lazy and re-reads the
            // selection each time it is enumerated.
            return libraryGrid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.Tag).OfType<Song>();
        }

        private void RemoveSongs(object sender, EventArgs e)
        {
            using (RemoveChoiceForm dialog = new RemoveChoiceForm())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Only the exact choices "Track" and "Folder" act; any other choice does nothing.
                if (dialog.Choice == "Track") RemoveSelectedTracks();
                if (dialog.Choice == "Folder") RemoveSelectedCategory();
            }
        }

        private void RemoveFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select folder to remove from library" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string folder = NormalizeFolderPath(dialog.SelectedPath);
                // File names are collected before RemoveAll, because once the songs are removed
                // their paths are no longer available for releasing audio and clearing the queue.
                List<string> removedFiles = songs.Where(song => IsFileInsideFolder(song.FileName, folder)).Select(song => song.FileName).ToList();
                ReleaseAudioReferencesForFiles(removedFiles);
                int removed = songs.RemoveAll(song => IsFileInsideFolder(song.FileName, folder));
                int removedFromQueue = RemoveQueueTracksForFiles(removedFiles);
                SaveLibrary();
                RefreshCategoryFilter();
                RefreshLibrary();
                // Queue numbers are redone after removal, then the queue is refilled and redrawn.
                RenumberQueue();
                RefillQueue();
                RefreshQueue();
                Say("Removed " + removed + " tracks from library and " + removedFromQueue + " from queue. Files were not deleted.");
            }
        }

        /// <summary>
        /// Finds songs and spots whose files are missing, asks for confirmation, then removes them
        /// with their spot schedules and queue entries; files on disk are untouched.
        /// </summary>
        private void CleanMissingSongs(object sender, EventArgs e)
        {
            List<Song> missingSongs = MissingMusicSongs().ToList();
            List<SpotItem> missingSpots = MissingSpots().ToList();
            if (missingSongs.Count == 0 && missingSpots.Count == 0)
            {
                Say("No missing music or spot files found");
                return;
            }

            DialogResult answer = MessageBox.Show(this,
                "Remove missing items from the database?\n\nSongs: " + missingSongs.Count + "\nSpots: " + missingSpots.Count + "\n\nFiles on disk will not be deleted.\nSpot schedules for missing spots will also be removed.",
                "CLEAN MISSING",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            // Paths go into a case-insensitive set after NormalizePath, so a file listed by both a
            // song and a spot is handled once.
            HashSet<string> missingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Song song in missingSongs) missingFiles.Add(MusicImportService.NormalizePath(song.FileName));
            foreach (SpotItem spot in missingSpots) missingFiles.Add(MusicImportService.NormalizePath(spot.FileName));
            foreach (string file in missingFiles)
            {
                // Blank paths are skipped before removing entries from unavailableAutoFiles.
                if (!string.IsNullOrWhiteSpace(file)) unavailableAutoFiles.Remove(file);
            }

            HashSet<int> missingSpotIds = new HashSet<int>(missingSpots.Select(spot => spot.Id));
            HashSet<string> missingSpotFiles = new HashSet<string>(missingSpots.Select(spot => MusicImportService.NormalizePath(spot.FileName)), StringComparer.OrdinalIgnoreCase);

            // Songs and spots are removed by matching the items found earlier; spot schedules and
            // queue tracks are matched by spot id or normalized file path.
            int removedSongs = songs.RemoveAll(song => missingSongs.Contains(song));
            int removedSpots = spots == null ? 0 : spots.RemoveAll(spot => missingSpots.Contains(spot));
            int removedSchedules = RemoveMissingSpotSchedules(missingSpotIds, missingSpotFiles);
            int removedQueue = RemoveMissingQueueTracks(missingSpotFiles);

            // Queue numbers are redone before saving and refreshing so the saved and displayed
            // order match.
            RenumberQueue();
            SaveLibrary();
            RefreshCategoryFilter();
            RefreshLibrary();
            RefillQueue();
            RefreshQueue();
            Say("Cleaned songs " + removedSongs + " | spots " + removedSpots + " | schedules " + removedSchedules + " | queue " + removedQueue);
        }
    }
}
