/*
 * Keeps the main form's music library consistent with the files on disk. Missing songs are
 * relinked by scanning a chosen folder. Each scanned file is indexed under artist/title, file-name
 * and title keys, and a song is moved only when a key points to exactly one unused file. Songs,
 * categories, spot schedules and queue entries are removed, and the decks, current track and queue
 * are released first so nothing keeps playing or pointing at removed files. Several toolbar
 * handlers open dialogs for monitoring, commercials, programs and schedules and write accepted
 * results back to shared fields before calling SaveLibrary. Auto cue/level scans run on a
 * BackgroundWorker, and each result is applied on the UI thread as progress arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using FenvaBex.Audio;
using FenvaBex.Models;
using FenvaBex.Services;
using FenvaBex.Forms;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Relinks only songs that are already missing, so working links are never changed. The
        /// folder is indexed once, then each missing song is matched against that index. Library,
        /// queue and history are saved and refreshed only when at least one song moved.
        /// </summary>
        private void RelinkMissingSongs(object sender, EventArgs e)
        {
            // The list is taken before any FileName changes, so the total in the final message
            // counts the songs that were missing at the start.
            List<Song> missing = MissingMusicSongs().ToList();
            if (missing.Count == 0)
            {
                Say("No missing music files to relink");
                return;
            }

            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the new music folder to relink missing songs" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                int scanned;
                Dictionary<string, List<string>> index = BuildRelinkIndex(dialog.SelectedPath, out scanned);
                // Files already given to a song are recorded here. FindRelinkMatch then skips
                // them, so two missing songs with the same title cannot both be pointed at one
                // file.
                HashSet<string> usedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int matched = 0;
                foreach (Song song in missing)
                {
                    string oldFile = song.FileName;
                    string newFile = FindRelinkMatch(song, index, usedFiles);
                    if (string.IsNullOrWhiteSpace(newFile))
                    {
                        continue;
                    }

                    song.FileName = newFile;
                    usedFiles.Add(MusicImportService.NormalizePath(newFile));
                    // Both the old and the new normalized paths leave unavailableAutoFiles, so
                    // neither path stays listed there after the relink.
                    unavailableAutoFiles.Remove(MusicImportService.NormalizePath(oldFile));
                    unavailableAutoFiles.Remove(MusicImportService.NormalizePath(newFile));
                    // Runs after song.FileName is set, because queue and history entries copy the
                    // new path, duration and cue points from the song.
                    UpdateTrackFileReferences(song, oldFile);
                    matched++;
                }

                if (matched > 0)
                {
                    SaveLibrary();
                    RefreshLibrary();
                    RefreshQueue();
                    Say("Relinked " + matched + "/" + missing.Count + " missing songs from " + scanned + " files");
                }
                else
                {
                    Say("No safe relink matches found in " + scanned + " files");
                }
            }
        }

        /// <summary>
        /// Deletes schedules whose spot id is in missingSpotIds or whose normalized file is in
        /// missingSpotFiles, and returns the count. Either set may be null, and a null set never
        /// matches. Null schedule entries are left in place.
        /// </summary>
        private int RemoveMissingSpotSchedules(ISet<int> missingSpotIds, ISet<string> missingSpotFiles)
        {
            if (spotSchedules == null)
            {
                return 0;
            }

            int removed = 0;
            // Walks backwards so RemoveAt only shifts entries that were already checked. A forward
            // loop would skip the entry after each removal.
            for (int i = spotSchedules.Count - 1; i >= 0; i--)
            {
                SpotScheduleItem schedule = spotSchedules[i];
                if (schedule == null)
                {
                    continue;
                }

                string normalizedPath = MusicImportService.NormalizePath(schedule.FileName);
                bool missingById = missingSpotIds != null && missingSpotIds.Contains(schedule.SpotId);
                // A blank path never matches by file, so a schedule with no file name can only be
                // removed by its id.
                bool missingByFile = !string.IsNullOrWhiteSpace(normalizedPath) && missingSpotFiles != null && missingSpotFiles.Contains(normalizedPath);
                if (missingById || missingByFile)
                {
                    spotSchedules.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// For spot tracks, missingSpot is true when the normalized path is listed in
        /// missingSpotFiles or when the file does not exist on disk. Music tracks are removed only
        /// when their file does not exist. Null entries have no file, so they are always removed.
        /// </summary>
        private int RemoveMissingQueueTracks(ISet<string> missingSpotFiles)
        {
            if (queue == null)
            {
                return 0;
            }

            int removed = 0;
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                PlaylistTrack track = queue[i];
                bool isSpot = IsSpotTrack(track);
                string normalizedPath = MusicImportService.NormalizePath(track == null ? null : track.FileName);
                bool missingSpot = !string.IsNullOrWhiteSpace(normalizedPath)
                    && missingSpotFiles != null
                    && missingSpotFiles.Contains(normalizedPath)
                    || !SafeFileExists(track == null ? null : track.FileName);

                if ((isSpot && missingSpot) || (!isSpot && !SafeFileExists(track == null ? null : track.FileName)))
                {
                    queue.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Treats a blank name, a missing file and any exception thrown while checking as "not
        /// there", so callers never need their own try/catch.
        /// </summary>
        private static bool SafeFileExists(string fileName)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The same file list a folder import takes: ADD SONGS' extensions, subfolders included.
        /// </summary>
        private IEnumerable<string> EnumerateAudioFiles(string folder)
        {
            return MusicImportService.EnumerateAudioFiles(folder);
        }

        /// <summary>
        /// Library songs outside SPOTS whose file is gone, blank names included.
        /// </summary>
        private IEnumerable<Song> MissingMusicSongs()
        {
            return songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category) && !SafeFileExists(song.FileName));
        }

        /// <summary>
        /// A null spots list is read as empty, and null entries are skipped, so this never throws
        /// on missing data.
        /// </summary>
        private IEnumerable<SpotItem> MissingSpots()
        {
            return (spots ?? new List<SpotItem>()).Where(spot => spot != null && !SafeFileExists(spot.FileName));
        }

        /// <summary>
        /// Indexes every audio file under the folder under three keys with different prefixes:
        /// "track|" plus the artist/title key, "title|" plus the normalized title, and "file|" plus
        /// the normalized file name. The prefixes keep the three kinds of key apart in one
        /// dictionary. scanned counts every enumerated file, including files that add no usable
        /// key.
        /// </summary>
        private Dictionary<string, List<string>> BuildRelinkIndex(string folder, out int scanned)
        {
            Dictionary<string, List<string>> index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            scanned = 0;
            foreach (string file in EnumerateAudioFiles(folder))
            {
                scanned++;
                // Builds a Song from the file through the import service, so the artist and title
                // used here come from the same source as songs imported through that service.
                Song song = MusicImportService.CreateSongFromFile(file, 0);
                AddRelinkCandidate(index, "track|" + TrackTitleKey(song.Artist, song.Title), file);
                AddRelinkCandidate(index, "title|" + NormalizeTitleText(song.Title), file);
                AddRelinkCandidate(index, "file|" + FileNameKey(file), file);
            }

            return index;
        }

        /// <summary>
        /// Appends a file under a key, creating the list on first use. A key ending in "|" means
        /// its normalized part was empty, for example a file with no title gives "title|". Such
        /// keys are dropped so unrelated untitled files never match each other.
        /// </summary>
        private static void AddRelinkCandidate(Dictionary<string, List<string>> index, string key, string file)
        {
            if (string.IsNullOrWhiteSpace(key) || key.EndsWith("|", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            List<string> candidates;
            if (!index.TryGetValue(key, out candidates))
            {
                candidates = new List<string>();
                index[key] = candidates;
            }

            string normalized = MusicImportService.NormalizePath(file);
            // Paths are compared after normalization and case-insensitively, so the same file
            // reached twice under one key is listed once.
            if (!candidates.Any(existing => string.Equals(MusicImportService.NormalizePath(existing), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(file);
            }
        }

        /// <summary>
        /// Tries the keys in order: artist+title first, then the old file name, then title alone.
        /// It returns the first key that leaves exactly one unused candidate. For example, two
        /// unused files titled "Intro" make the title key ambiguous, so it is skipped. If no key
        /// gives a single candidate, it returns null and the song stays missing.
        /// </summary>
        private string FindRelinkMatch(Song song, Dictionary<string, List<string>> index, HashSet<string> usedFiles)
        {
            string[] keys = new string[] { "track|" + TrackTitleKey(song.Artist, song.Title), "file|" + FileNameKey(song.FileName), "title|" + NormalizeTitleText(song.Title) };
            foreach (string key in keys)
            {
                List<string> candidates;
                if (!index.TryGetValue(key, out candidates))
                {
                    continue;
                }

                // Files already assigned in this relink pass are removed before counting, so a
                // second song with the same key can still match once the first has taken one file.
                List<string> unused = candidates.Where(file => !usedFiles.Contains(MusicImportService.NormalizePath(file))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (unused.Count == 1)
                {
                    return unused[0];
                }
            }

            return null;
        }

        /// <summary>
        /// The queue is cast to PlaylistTrack before being passed on, so both the queue and the
        /// history go through the same matching.
        /// </summary>
        private void UpdateTrackFileReferences(Song song, string oldFile)
        {
            UpdateTrackFileReferences(queue == null ? null : queue.Cast<PlaylistTrack>(), song, oldFile);
            UpdateTrackFileReferences(history, song, oldFile);
        }

        /// <summary>
        /// An entry matches when its normalized path equals the song's old path, or when its
        /// artist/title key equals the song's key. A blank old path or key disables that test. A
        /// match receives the song's new file, duration and cue points. Spot tracks are never
        /// touched.
        /// </summary>
        private void UpdateTrackFileReferences(IEnumerable<PlaylistTrack> tracks, Song song, string oldFile)
        {
            if (tracks == null || song == null)
            {
                return;
            }

            string oldPath = MusicImportService.NormalizePath(oldFile);
            string key = TrackTitleKey(song.Artist, song.Title);
            foreach (PlaylistTrack track in tracks)
            {
                if (track == null || IsSpotTrack(track))
                {
                    continue;
                }

                bool samePath = !string.IsNullOrWhiteSpace(oldPath) && string.Equals(MusicImportService.NormalizePath(track.FileName), oldPath, StringComparison.OrdinalIgnoreCase);
                bool sameKey = !string.IsNullOrWhiteSpace(key) && string.Equals(TrackTitleKey(track.Artist, track.Title), key, StringComparison.OrdinalIgnoreCase);
                if (samePath || sameKey)
                {
                    track.FileName = song.FileName;
                    track.Duration = song.Duration;
                    track.CueStartMilliseconds = song.CueStartMilliseconds;
                    track.CueEndMilliseconds = song.CueEndMilliseconds;
                }
            }
        }

        /// <summary>
        /// Uses the file name without folder or extension, so "C:\Old\Song.mp3" and
        /// "D:\New\Song.flac" give the same key. If the path cannot be parsed, the whole string is
        /// normalized instead.
        /// </summary>
        private static string FileNameKey(string fileName)
        {
            try
            {
                return NormalizeTitleText(Path.GetFileNameWithoutExtension(fileName));
            }
            catch
            {
                return NormalizeTitleText(fileName);
            }
        }

        /// <summary>
        /// Gives the full path with exactly one trailing separator, so "C:\Music" and "C:\Music\"
        /// both become "C:\Music\".
        /// </summary>
        private string NormalizeFolderPath(string folder)
        {
            string fullPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// This is a plain prefix test on the full path. A folder ending in a separator, as
        /// NormalizeFolderPath returns, keeps "C:\Music\" from matching "C:\Music2\a.mp3". An
        /// invalid path or a blank file name returns false.
        /// </summary>
        private bool IsFileInsideFolder(string fileName, string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return false;
                }

                string fullPath = Path.GetFullPath(fileName);
                return fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Frees every deck playing or loaded with one of the given files, so the files can leave
        /// the library without a deck still holding them. Deck A is checked before deck B. The
        /// current track is then cleared if its file is in the set, whatever its player. If the
        /// active deck was freed, auto playback state is reset to start again on deck A.
        /// </summary>
        private void ReleaseAudioReferencesForFiles(IEnumerable<string> fileNames)
        {
            HashSet<string> targetFiles = BuildNormalizedFileSet(fileNames);
            if (targetFiles.Count == 0)
            {
                return;
            }

            bool removedActiveDeck = false;
            // A deck is freed when its loaded song's file is in the set, or when the current track
            // is on that deck and its file is in the set.
            if (IsSongFileInSet(loadedA, targetFiles) || IsTrackFileInSet(currentTrack, targetFiles, "A"))
            {
                try
                {
                    // Exceptions from stopping or closing the player are ignored, so the deck
                    // fields below are still cleared even if the audio engine fails.
                    audio.Stop("A");
                    audio.ClosePlayer("A");
                }
                catch
                {
                }

                loadedA = null;
                if (songA != null)
                {
                    songA.Text = "No track loaded";
                }
                if (string.Equals(activeDeck, "A", StringComparison.OrdinalIgnoreCase))
                {
                    removedActiveDeck = true;
                }
            }

            if (IsSongFileInSet(loadedB, targetFiles) || IsTrackFileInSet(currentTrack, targetFiles, "B"))
            {
                try
                {
                    audio.Stop("B");
                    audio.ClosePlayer("B");
                }
                catch
                {
                }

                loadedB = null;
                if (songB != null)
                {
                    songB.Text = "No track loaded";
                }
                if (string.Equals(activeDeck, "B", StringComparison.OrdinalIgnoreCase))
                {
                    removedActiveDeck = true;
                }
            }

            if (IsTrackFileInSet(currentTrack, targetFiles, null))
            {
                currentTrack = null;
                currentTrackStartedAt = DateTime.MinValue;
            }

            // Clearing activeDeck and stopping the fade timer keeps a running crossfade from
            // acting on a deck that has just been closed.
            if (removedActiveDeck)
            {
                activeDeck = null;
                nextDeck = "A";
                fading = false;
                if (fadeTimer != null)
                {
                    fadeTimer.Stop();
                }
                ResetAutoWatchdog();
            }
        }

        /// <summary>
        /// Removes queue entries on any player whose normalized file is in the set, walking
        /// backwards so RemoveAt keeps unvisited indices valid. Returns 0 when the set is empty or
        /// the queue is null.
        /// </summary>
        private int RemoveQueueTracksForFiles(IEnumerable<string> fileNames)
        {
            HashSet<string> targetFiles = BuildNormalizedFileSet(fileNames);
            if (targetFiles.Count == 0 || queue == null)
            {
                return 0;
            }

            int removed = 0;
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if (IsTrackFileInSet(queue[i], targetFiles, null))
                {
                    queue.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Blank and null names are dropped, and matching ignores case, so "A.MP3" and "a.mp3"
        /// collapse into one entry after normalization.
        /// </summary>
        private static HashSet<string> BuildNormalizedFileSet(IEnumerable<string> fileNames)
        {
            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (fileNames == null)
            {
                return files;
            }

            foreach (string fileName in fileNames)
            {
                string normalized = MusicImportService.NormalizePath(fileName);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    files.Add(normalized);
                }
            }

            return files;
        }

        private static bool IsSongFileInSet(Song song, ISet<string> files)
        {
            return song != null && files != null && files.Contains(MusicImportService.NormalizePath(song.FileName));
        }

        /// <summary>
        /// A blank player name matches tracks on any player. Otherwise the track's Player must
        /// equal it, ignoring case, for its file to be checked.
        /// </summary>
        private static bool IsTrackFileInSet(PlaylistTrack track, ISet<string> files, string player)
        {
            if (track == null || files == null)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(player) && !string.Equals(track.Player, player, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return files.Contains(MusicImportService.NormalizePath(track.FileName));
        }

        /// <summary>
        /// Decks are released and queue entries removed before the songs leave the library, while
        /// their file names are still known. The queue is then renumbered, because removal leaves
        /// gaps.
        /// </summary>
        private void RemoveSelectedTracks()
        {
            List<Song> rows = SelectedSongs().ToList();
            if (rows.Count == 0)
            {
                return;
            }

            // File names are captured first, because the deck and queue cleanup works from file
            // paths and not from Song objects.
            List<string> removedFiles = rows.Select(song => song.FileName).ToList();
            ReleaseAudioReferencesForFiles(removedFiles);
            int removedQueueTracks = RemoveQueueTracksForFiles(removedFiles);

            foreach (Song song in rows)
            {
                songs.Remove(song);
            }
            SaveLibrary();
            RefreshLibrary();
            RenumberQueue();
            RefreshQueue();
            Say("Removed " + rows.Count + " tracks from library" + (removedQueueTracks > 0 ? " and " + removedQueueTracks + " from queue" : ""));
        }

        /// <summary>
        /// The category comes from the first selected song. With nothing selected, it comes from
        /// the category filter unless the filter shows "ALL". If there is no category, nothing is
        /// removed.
        /// </summary>
        private void RemoveSelectedCategory()
        {
            Song selected = SelectedSongs().FirstOrDefault();
            string category = selected == null ? null : selected.Category;
            if (string.IsNullOrWhiteSpace(category) && categoryFilter != null && categoryFilter.Text != "ALL")
            {
                category = categoryFilter.Text;
            }
            if (string.IsNullOrWhiteSpace(category))
            {
                return;
            }

            // As for single tracks, decks and queue entries holding the category's files are
            // released before the songs leave the library.
            List<string> removedFiles = songs.Where(song => RadioCategories.Same(song.Category, category)).Select(song => song.FileName).ToList();
            ReleaseAudioReferencesForFiles(removedFiles);
            RemoveQueueTracksForFiles(removedFiles);
            int removed = songs.RemoveAll(song => RadioCategories.Same(song.Category, category));
            SaveLibrary();
            RefreshLibrary();
            RenumberQueue();
            RefreshQueue();
            Say("Removed " + removed + " tracks from " + category);
        }

        /// <summary>
        /// Explorer's "/select," switch opens the containing folder with the file highlighted. The
        /// path is quoted so spaces in it survive.
        /// </summary>
        private void OpenLocation(object sender, EventArgs e)
        {
            Song selected = SelectedSongs().FirstOrDefault();
            if (selected != null)
            {
                Process.Start("explorer.exe", "/select,\"" + selected.FileName + "\"");
            }
        }

        /// <summary>
        /// Checks that the file exists before playback, so a missing file gives a message instead
        /// of an error from the monitor player.
        /// </summary>
        private void MonitorSelectedSong(object sender, EventArgs e)
        {
            Song song = SelectedSongs().FirstOrDefault();
            if (song == null)
            {
                Say("Select a track first for monitor");
                return;
            }
            if (string.IsNullOrWhiteSpace(song.FileName) || !File.Exists(song.FileName))
            {
                Say("Monitor file not found");
                return;
            }

            // Settings are normalized before each use, so the device id passed to Play comes from
            // a normalized object. A null device name is shown as "Windows Default".
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            monitorAudio.Play(song, monitorSettings.MonitorDeviceId);
            Say(monitorAudio.Status + " | " + (monitorSettings.MonitorDeviceName ?? "Windows Default"));
        }

        /// <summary>
        /// When DemoFeatureLocked returns true, the handler returns before any dialog opens. Only
        /// an OK result changes anything: the main output is switched, monitor playback is stopped
        /// and the settings are saved.
        /// </summary>
        private void OpenMonitorSettings(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Advanced audio settings are available in AIR PLAY PRO."))
            {
                return;
            }

            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            using (MonitorSettingsForm dialog = new MonitorSettingsForm(monitorSettings, monitorAudio.GetDevices()))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                monitorSettings = NormalizeMonitorSettings(dialog.Settings);
                audio.SetOutputDevice(monitorSettings.MainDeviceId, monitorSettings.MainDeviceName, monitorSettings.AudioEngineMode);
                monitorAudio.Stop();
                SaveLibrary();
                Say("Audio: " + AudioEngineLabel(monitorSettings.AudioEngineMode) + " | Output: " + (monitorSettings.MainDeviceName ?? "Windows Default") + " | Monitor: " + (monitorSettings.MonitorDeviceName ?? "Windows Default") + " | Mix: " + MixCurveLabel(monitorSettings.MixCurve) + " | Level: " + AutoLevelLabel(monitorSettings.AutoLevelMode) + (monitorSettings.SafetyLimiter ? " + limiter" : ""));
            }
        }

        /// <summary>
        /// The dialog's result is not checked. The spot mode is read back however the window
        /// closed, and the library is saved only when the mode actually changed.
        /// </summary>
        private void OpenCommercials(object sender, EventArgs e)
        {
            string oldMode = NormalizeCommercialSpotMode(commercialSpotMode);
            using (CommercialScheduleForm dialog = new CommercialScheduleForm(spots, spotSchedules, oldMode))
            {
                dialog.ShowDialog(this);
                string selectedMode = NormalizeCommercialSpotMode(dialog.SpotMode);
                if (!string.Equals(oldMode, selectedMode, StringComparison.OrdinalIgnoreCase))
                {
                    commercialSpotMode = selectedMode;
                    SaveLibrary();
                    Say("SPOTS MODE: " + CommercialSpotModeLabel(commercialSpotMode));
                }
                if (dialog.PlayNowRequested)
                {
                    // PLAY NOW schedules are handled after the mode change, so they are queued
                    // under the mode that was just chosen.
                    QueueSpotSchedulesFirst(dialog.PlayNowSchedules, "PLAY NOW");
                }
            }
        }

        /// <summary>
        /// Clears the search, sets the filter to "ALL" and sets the sort to Artist ascending, then
        /// rebuilds the grid so every song shows.
        /// </summary>
        private void ReloadAllLibrary(object sender, EventArgs e)
        {
            if (search != null) search.Text = string.Empty;
            if (categoryFilter != null) categoryFilter.SelectedItem = "ALL";
            librarySort = "Artist";
            librarySortDescending = false;
            RefreshLibrary();
            Say("Library reloaded: ALL");
        }

        private void OpenScheduleInfo(object sender, EventArgs e)
        {
            using (ScheduleInfoForm dialog = new ScheduleInfoForm(scheduleRules, categories))
            {
                dialog.ShowDialog(this);
            }
        }

        private void OpenCreateProgram(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Create Program is available in AIR PLAY PRO."))
            {
                return;
            }

            // The creator gets the current songs, categories, lists and schedules. Its lists
            // replace the form's lists only when the dialog returns OK.
            using (ProgramCreatorForm dialog = new ProgramCreatorForm(songs, categories, programLists, programSchedules))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                programLists = dialog.ProgramLists;
                programSchedules = dialog.ProgramSchedules;
                SaveLibrary();
                Say("Program lists saved");
            }
        }

        private void StopMonitor(object sender, EventArgs e)
        {
            monitorAudio.Stop();
            Say("Monitor stopped");
        }

        /// <summary>
        /// Picks which songs to scan. With no selection, or exactly one selected song while the
        /// current filter still has pending songs, it scans the pending songs in the filtered
        /// scope, or the whole scope if none are pending. For example, one selected song and five
        /// pending songs in scope scans those five. With more songs selected, only the selected
        /// songs that still need a scan are used, or all of them if every one is already scanned.
        /// </summary>
        private void ManualAutoCue(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Auto Cue Scan is available in AIR PLAY PRO."))
            {
                return;
            }

            List<Song> targets = SelectedSongs().Where(song => !RadioCategories.IsSpots(song.Category)).ToList();
            List<Song> scope = GetManualAutoCueScope().ToList();
            List<Song> scopePending = scope.Where(NeedsAutoCueOrLevel).ToList();
            if (targets.Count == 0 || (targets.Count == 1 && scopePending.Count > 0))
            {
                targets = scopePending.Count > 0 ? scopePending : scope;
            }
            else
            {
                List<Song> selectedPending = targets.Where(NeedsAutoCueOrLevel).ToList();
                if (selectedPending.Count > 0)
                {
                    targets = selectedPending;
                }
            }
            if (targets.Count == 0)
            {
                Say("AUTO CUE: no music tracks selected");
                return;
            }
            if (MessageBox.Show(this, "AUTO CUE / LEVEL will scan " + targets.Count + " tracks. Continue?", "AUTO CUE", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // A manual scan with the mode set to Off would only mark songs as full length, so Off
            // is replaced by the safe auto mode here.
            string manualMode = NormalizeAutoCueMode(autoDjSettings == null ? null : autoDjSettings.AutoCueMode);
            if (manualMode == AutoCueModeOff)
            {
                manualMode = AutoCueModeSafeAuto;
            }
            StartAutoCueScan(targets, "manual", manualMode);
        }

        /// <summary>
        /// Builds a list of songs still needing a cue or level scan, in order: the current track's
        /// song, then songs in queue order, then the rest of the library. AddPendingAutoCueSong
        /// drops duplicates by path, so each song keeps its earliest place and what plays soonest
        /// comes first.
        /// </summary>
        private List<Song> GetPendingAutoCueSongs()
        {
            List<Song> result = new List<Song>();
            if (songs == null)
            {
                return result;
            }

            AddPendingAutoCueSong(result, FindSongByFileName(currentTrack == null ? null : currentTrack.FileName));
            if (queue != null)
            {
                foreach (PlaylistTrack track in queue)
                {
                    AddPendingAutoCueSong(result, FindSongByFileName(track.FileName));
                }
            }
            foreach (Song song in songs)
            {
                AddPendingAutoCueSong(result, song);
            }
            return result;
        }

        /// <summary>
        /// Accepts a song only if it is non-null, is not in SPOTS, still needs a cue or level scan,
        /// has a file that exists, and has a normalized path not already in the list.
        /// </summary>
        private void AddPendingAutoCueSong(IList<Song> result, Song song)
        {
            if (result == null || song == null)
            {
                return;
            }
            if (RadioCategories.IsSpots(song.Category))
            {
                return;
            }
            if (!NeedsAutoCueOrLevel(song))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(song.FileName) || !File.Exists(song.FileName))
            {
                return;
            }

            string normalized = MusicImportService.NormalizePath(song.FileName);
            if (result.Any(existing => string.Equals(MusicImportService.NormalizePath(existing.FileName), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            result.Add(song);
        }

        /// <summary>
        /// Applies the same filters as the library view: the new-entry category, or one named
        /// category, then the trimmed and lowercased search text against artist, title and
        /// category. SPOTS songs are always excluded. A missing filter control is read as "ALL".
        /// </summary>
        private IEnumerable<Song> GetManualAutoCueScope()
        {
            IEnumerable<Song> source = songs.Where(song => !RadioCategories.IsSpots(song.Category));
            string selectedCategory = categoryFilter == null ? "ALL" : categoryFilter.Text;
            if (IsNewEntryCategory(selectedCategory))
            {
                source = source.Where(IsNewEntrySong);
            }
            else if (!string.IsNullOrWhiteSpace(selectedCategory) && !string.Equals(selectedCategory, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Where(song => RadioCategories.Same(song.Category, selectedCategory));
            }

            string query = search == null ? string.Empty : search.Text.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(query))
            {
                source = source.Where(song => Safe(song.Artist).Contains(query) || Safe(song.Title).Contains(query) || Safe(song.Category).Contains(query));
            }

            return source;
        }

        private static bool NeedsAutoCueOrLevel(Song song)
        {
            return song != null && (!song.AutoCueScanned || !song.AudioLevelScanned);
        }

        /// <summary>
        /// Uses the Auto DJ mode from the normalized settings, so automatic scans follow the
        /// configured mode. ManualAutoCue passes its own mode instead.
        /// </summary>
        private void StartAutoCueScan(IList<Song> targets, string reason)
        {
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            StartAutoCueScan(targets, reason, autoDjSettings.AutoCueMode);
        }

        /// <summary>
        /// Targets are filtered and de-duplicated by normalized path, keeping the first song for
        /// each file, before anything runs. Off mode only marks songs as full length and saves,
        /// with no background work. Otherwise one BackgroundWorker scans the songs, and
        /// autoCueScanning blocks a second scan from starting until this one completes.
        /// </summary>
        private void StartAutoCueScan(IList<Song> targets, string reason, string mode)
        {
            if (targets == null)
            {
                return;
            }
            mode = NormalizeAutoCueMode(mode);
            targets = targets
                .Where(song => song != null && !RadioCategories.IsSpots(song.Category) && !string.IsNullOrWhiteSpace(song.FileName))
                .GroupBy(song => MusicImportService.NormalizePath(song.FileName), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            if (targets.Count == 0)
            {
                return;
            }

            // This check comes before the autoCueScanning test, so Off mode still works while a
            // scan is running.
            if (mode == AutoCueModeOff)
            {
                MarkSongsImportedAsFullLength(targets);
                SaveLibrary();
                RefreshLibrary();
                RefreshQueue();
                Say("AUTO CUE OFF: kept " + targets.Count + " full songs");
                return;
            }

            if (autoCueScanning)
            {
                Say("AUTO CUE already running");
                return;
            }

            autoCueScanning = true;
            Say("AUTO CUE " + AutoCueModeLabel(mode) + " started: " + targets.Count + " tracks");

            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            // Runs off the UI thread and only calls autoCue.Scan. Results travel through
            // ReportProgress, so song fields and the grid are changed on the UI thread in
            // ProgressChanged.
            worker.DoWork += delegate(object sender, DoWorkEventArgs args)
            {
                int ok = 0;
                int failed = 0;
                for (int i = 0; i < targets.Count; i++)
                {
                    Song song = targets[i];
                    AutoCueResult result = autoCue.Scan(song);
                    if (result.Success)
                    {
                        ok++;
                    }
                    else
                    {
                        failed++;
                    }
                    // The percentage is always 0. Progress is carried in UserState, with a 1-based
                    // Index.
                    worker.ReportProgress(0, new AutoCueProgress { Song = song, Result = result, Index = i + 1, Total = targets.Count });
                }
                args.Result = new AutoCueSummary { Ok = ok, Failed = failed, Reason = reason };
            };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args)
            {
                AutoCueProgress progress = args.UserState as AutoCueProgress;
                if (progress == null)
                {
                    return;
                }
                // The mode captured when the scan started decides how each result is applied, even
                // if the settings change during the scan.
                ApplyAutoCueResult(progress.Song, progress.Result, mode);
                Say("AUTO CUE " + progress.Index + "/" + progress.Total + ": " + progress.Song.Title);
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
            {
                // The flag is cleared before the error check, so a failed scan does not block
                // later scans. After an error, nothing is saved.
                autoCueScanning = false;
                if (args.Error != null)
                {
                    Say("AUTO CUE stopped: " + args.Error.Message);
                    return;
                }
                SaveLibrary();
                RefreshLibrary();
                RefreshQueue();
                AutoCueSummary summary = args.Result as AutoCueSummary;
                if (summary == null)
                {
                    Say("AUTO CUE finished");
                    return;
                }
                // Songs whose scan did not succeed are reported as "skipped".
                Say("AUTO CUE finished: " + summary.Ok + " OK, " + summary.Failed + " skipped");
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// One scanned song, passed from the scan worker to the UI thread.
        /// </summary>
        private sealed class AutoCueProgress
        {
            public Song Song { get; set; }
            public AutoCueResult Result { get; set; }
            public int Index { get; set; }
            public int Total { get; set; }
        }

        /// <summary>
        /// The totals from the scan worker, handed to RunWorkerCompleted through the worker's
        /// Result. Failed counts results whose Success was false.
        /// </summary>
        private sealed class AutoCueSummary
        {
            public int Ok { get; set; }
            public int Failed { get; set; }
            public string Reason { get; set; }
        }
    }
}
