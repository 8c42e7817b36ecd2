/*
 * Applies auto-cue scan results to library songs and copies their cue points onto queued tracks
 * that share the same normalized file path. Filters, sorts and draws the library grid. Builds
 * PlaylistTrack entries from songs, program lists and spot schedules, and pushes them onto the
 * front of the queue. Keeps the queue filled automatically unless a broadcast is holding music
 * back. The methods share the form's songs, queue and categories lists, the library sort fields
 * and the broadcast flags. Every queue change is followed by RenumberQueue, SaveLibrary and
 * RefreshQueue, in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// A successful scan in safe-auto mode that IsUnsafeAutoCueResult rejects keeps cues at
        /// 0/0, so the whole song plays, and flags the song for review. Any other success copies
        /// the scanned cues. A failure clears AutoCueScanned but leaves the existing cue values
        /// alone. Every branch then pushes the song's values into the queue.
        /// </summary>
        private void ApplyAutoCueResult(Song song, AutoCueResult result, string mode)
        {
            if (song == null || result == null) return;
            if (result.Success)
            {
                if (NormalizeAutoCueMode(mode) == AutoCueModeSafeAuto && IsUnsafeAutoCueResult(result))
                {
                    song.CueStartMilliseconds = 0;
                    song.CueEndMilliseconds = 0;
                    song.AutoCueScanned = true;
                    song.AutoCueStatus = "NEEDS REVIEW - AUTO CUE KEPT FULL SONG";
                    ApplyAudioLevelResult(song, result);
                    // The duration uses the total length because the cue points were discarded.
                    // The normal path below uses the effective, trimmed length instead.
                    if (result.TotalMilliseconds > 0) song.Duration = Format(result.TotalMilliseconds);
                    ApplyCueToExistingQueue(song);
                    return;
                }
                song.CueStartMilliseconds = result.CueStartMilliseconds;
                song.CueEndMilliseconds = result.CueEndMilliseconds;
                song.AutoCueScanned = true;
                song.AutoCueStatus = result.Message;
                ApplyAudioLevelResult(song, result);
                if (result.EffectiveMilliseconds > 0) song.Duration = Format(result.EffectiveMilliseconds);
                ApplyCueToExistingQueue(song);
            }
            else
            {
                song.AutoCueScanned = false;
                song.AutoCueStatus = result.Message;
                ApplyCueToExistingQueue(song);
            }
        }

        private static void ApplyAudioLevelResult(Song song, AutoCueResult result)
        {
            if (song == null || result == null) return;
            // A song counts as level-scanned only when the RMS or the peak is positive. Negative
            // readings are clamped to 0 before they are stored.
            song.AudioLevelScanned = result.AverageRms > 0 || result.PeakLevel > 0;
            song.AudioLevelRms = Math.Max(0, result.AverageRms);
            song.AudioPeakLevel = Math.Max(0, result.PeakLevel);
        }

        /// <summary>
        /// Returns false for failed results or an unknown total, so those are never treated as
        /// unsafe. Example with a total of 200000 ms: a cue start of 16000 gives an intro over
        /// 15000, which is unsafe. A cue end of 175000 leaves an outro of 25000, which is unsafe.
        /// An effective length of 168000 is below round(200000 × 0.85) = 170000, which is unsafe.
        /// </summary>
        private static bool IsUnsafeAutoCueResult(AutoCueResult result)
        {
            if (result == null || !result.Success || result.TotalMilliseconds <= 0) return false;
            int intro = Math.Max(0, result.CueStartMilliseconds);
            int outro = Math.Max(0, result.TotalMilliseconds - result.CueEndMilliseconds);
            if (intro > 15000) return true;
            if (outro > 20000) return true;
            if (result.EffectiveMilliseconds < (int)Math.Round(result.TotalMilliseconds * 0.85)) return true;
            return false;
        }

        /// <summary>
        /// Every queued track whose normalized path matches, compared case-insensitively, is
        /// updated, so repeated copies of one file all receive the new cues and duration. Position
        /// and status are left untouched.
        /// </summary>
        private void ApplyCueToExistingQueue(Song song)
        {
            if (song == null || queue == null) return;
            string path = MusicImportService.NormalizePath(song.FileName);
            foreach (PlaylistTrack track in queue)
            {
                if (!string.Equals(MusicImportService.NormalizePath(track.FileName), path, StringComparison.OrdinalIgnoreCase)) continue;
                track.CueStartMilliseconds = song.CueStartMilliseconds;
                track.CueEndMilliseconds = song.CueEndMilliseconds;
                track.Duration = song.Duration;
            }
        }

        /// <summary>
        /// Returns the first library song whose normalized path matches ignoring case. Returns null
        /// for a blank name, a missing songs list or no match.
        /// </summary>
        private Song FindSongByFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || songs == null) return null;
            string normalized = MusicImportService.NormalizePath(fileName);
            return songs.FirstOrDefault(song => string.Equals(MusicImportService.NormalizePath(song.FileName), normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds the dropdown while keeping the current text. "ALL" and NewEntryCategory always
        /// come first, then the configured categories, then categories found only on songs.
        /// RadioCategories.Same decides what counts as a duplicate.
        /// </summary>
        private void RefreshCategoryFilter()
        {
            if (categoryFilter == null) return;
            string selected = categoryFilter.Text;
            categoryFilter.Items.Clear();
            categoryFilter.Items.Add("ALL");
            categoryFilter.Items.Add(NewEntryCategory);
            foreach (string category in categories)
            {
                if (IsNewEntryCategory(category)) continue;
                categoryFilter.Items.Add(category);
            }
            foreach (string category in songs.Select(song => song.Category).Where(category => !string.IsNullOrWhiteSpace(category)).Distinct())
            {
                if (IsNewEntryCategory(category)) continue;
                if (!categoryFilter.Items.Cast<object>().Any(item => RadioCategories.Same(item.ToString(), category))) categoryFilter.Items.Add(category);
            }
            // If the old text is no longer present, compared case-insensitively, the selection
            // falls back to "ALL".
            categoryFilter.SelectedItem = categoryFilter.Items.Cast<object>().FirstOrDefault(item => string.Equals(item.ToString(), selected, StringComparison.OrdinalIgnoreCase)) ?? "ALL";
        }

        private void RefreshLibrary()
        {
            if (libraryGrid == null) return;
            // The query is trimmed and lower-cased once. It is then matched with Contains against
            // the artist, title and category values passed through Safe.
            string query = search == null ? string.Empty : search.Text.Trim().ToLowerInvariant();
            string selectedCategory = categoryFilter == null ? "ALL" : categoryFilter.Text;
            // Spot-category songs never appear in the library grid, whatever filter is chosen.
            IEnumerable<Song> view = songs.Where(song => !RadioCategories.IsSpots(song.Category));
            if (!string.IsNullOrWhiteSpace(query)) view = view.Where(s => Safe(s.Artist).Contains(query) || Safe(s.Title).Contains(query) || Safe(s.Category).Contains(query));
            // The new-entry choice filters by date added, not by the song's category value.
            if (IsNewEntryCategory(selectedCategory))
                view = view.Where(IsNewEntrySong);
            else if (!string.IsNullOrWhiteSpace(selectedCategory) && selectedCategory != "ALL")
                view = view.Where(song => RadioCategories.Same(song.Category, selectedCategory));
            view = SortLibrary(view);
            // The view is materialized once, so the rows added and the count shown in the title
            // come from the same list.
            List<Song> visibleSongs = view.ToList();
            libraryGrid.Rows.Clear();
            foreach (Song song in visibleSongs)
            {
                int row = libraryGrid.Rows.Add(
                    song.Artist,
                    song.Title,
                    song.Category,
                    song.AudioLevelScanned ? "OK" : "-");
                // The row's Tag holds the Song object itself, so later code can read the song
                // without matching on text.
                libraryGrid.Rows[row].Tag = song;
                LockGridRowHeight(libraryGrid.Rows[row]);
            }
            if (libraryTitle != null)
            {
                // The database count ignores the search and category filters. It excludes only
                // spots.
                int databaseCount = songs.Count(song => !RadioCategories.IsSpots(song.Category));
                if (IsNewEntryCategory(selectedCategory))
                    libraryTitle.Text = "MUSIC DATABASE - NEW ENTRY (" + visibleSongs.Count + " / " + databaseCount + " tracks)";
                else
                    libraryTitle.Text = "MUSIC DATABASE (" + databaseCount + " tracks)";
            }
        }

        private static bool IsNewEntryCategory(string category)
        {
            return string.Equals(category, NewEntryCategory, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNewEntrySong(Song song)
        {
            return IsNewEntrySong(song, DateTime.Now);
        }

        /// <summary>
        /// A song is new when its DateAdded lies between 0 and NewEntryDays days before now, with
        /// both ends included. For example, a song added 2.5 days ago qualifies when NewEntryDays
        /// is at least 2.5. A future date or an unset date (MinValue) never qualifies.
        /// </summary>
        private static bool IsNewEntrySong(Song song, DateTime now)
        {
            if (song == null || song.DateAdded == DateTime.MinValue) return false;
            double days = now.Subtract(song.DateAdded).TotalDays;
            return days >= 0d && days <= NewEntryDays;
        }

        /// <summary>
        /// librarySort holds a grid column name. "Title", "Category" and "Level" have their own
        /// orderings, and any other value sorts by artist. The tie-breaker is always ascending.
        /// "Level" sorts on a bool, so unscanned songs come first in ascending order.
        /// </summary>
        private IEnumerable<Song> SortLibrary(IEnumerable<Song> view)
        {
            if (librarySort == "Title") return librarySortDescending ? view.OrderByDescending(s => s.Title).ThenBy(s => s.Artist) : view.OrderBy(s => s.Title).ThenBy(s => s.Artist);
            if (librarySort == "Category") return librarySortDescending ? view.OrderByDescending(s => s.Category).ThenBy(s => s.Artist) : view.OrderBy(s => s.Category).ThenBy(s => s.Artist);
            if (librarySort == "Level") return librarySortDescending ? view.OrderByDescending(s => s.AudioLevelScanned).ThenBy(s => s.Artist) : view.OrderBy(s => s.AudioLevelScanned).ThenBy(s => s.Artist);
            return librarySortDescending ? view.OrderByDescending(s => s.Artist).ThenBy(s => s.Title) : view.OrderBy(s => s.Artist).ThenBy(s => s.Title);
        }

        private void LibraryHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0) return;
            string sort = libraryGrid.Columns[e.ColumnIndex].Name;
            // Clicking the column that is already sorted flips the direction. Clicking a different
            // column starts ascending. Example: Artist ascending, click Artist, get Artist
            // descending; then click Title, get Title ascending.
            librarySortDescending = librarySort == sort && !librarySortDescending;
            librarySort = sort;
            RefreshLibrary();
        }

        private void AddSelectedToQueue()
        {
            // The message reports the selection count even when it is zero, in which case
            // AddSongsFirst changes nothing.
            List<Song> selected = SelectedSongs().ToList();
            AddSongsFirst(selected, "MANUAL");
            Say("Added " + selected.Count + " tracks first in queue");
        }

        private void AddSongsFirst(IList<Song> selected, string state)
        {
            if (selected == null || selected.Count == 0) return;
            // Inserting at index 0 from the last item backwards keeps the selection order at the
            // front. For A, B, C the inserts are C, then B, then A, giving A, B, C followed by the
            // old queue.
            for (int i = selected.Count - 1; i >= 0; i--) queue.Insert(0, ToTrack(selected[i], state));
            // ToTrack sets Position to the queue length plus one at creation, not to the front
            // slot, so the queue is renumbered after all inserts.
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
        }

        /// <summary>
        /// The cue points and duration are copied from the song at this moment. StartTime is the
        /// time of day when the track is built, not when it will play.
        /// </summary>
        private PlaylistTrack ToTrack(Song song, string state)
        {
            return new PlaylistTrack
            {
                Position = queue.Count + 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = song.Artist,
                Title = song.Title,
                Category = song.Category,
                Duration = song.Duration,
                Player = "AUTO",
                Status = state,
                FileName = song.FileName,
                CueStartMilliseconds = song.CueStartMilliseconds,
                CueEndMilliseconds = song.CueEndMilliseconds
            };
        }

        /// <summary>
        /// When the file is also in the library, that song's current cues and duration win over the
        /// values stored in the program item. Artist, title and category always come from the
        /// program item.
        /// </summary>
        private PlaylistTrack ToTrack(ProgramTrackItem track, string state)
        {
            Song song = FindSongByFileName(track.FileName);
            int cueStart = song == null ? track.CueStartMilliseconds : song.CueStartMilliseconds;
            int cueEnd = song == null ? track.CueEndMilliseconds : song.CueEndMilliseconds;
            string duration = song == null ? track.Duration : song.Duration;
            return new PlaylistTrack
            {
                Position = queue.Count + 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = duration,
                Player = "AUTO",
                Status = state,
                FileName = track.FileName,
                CueStartMilliseconds = cueStart,
                CueEndMilliseconds = cueEnd
            };
        }

        /// <summary>
        /// The status carries the scheduled time, and the duration is fixed at "00:00".
        /// </summary>
        private PlaylistTrack ToSpotTrack(SpotScheduleItem schedule)
        {
            return new PlaylistTrack { Position = 1, StartTime = DateTime.Now.ToString("HH:mm:ss"), Artist = "SPOT", Title = schedule.SpotTitle, Category = RadioCategories.Spots, Duration = "00:00", Player = "AUTO", Status = "SPOT " + schedule.Time, FileName = schedule.FileName };
        }

        /// <summary>
        /// Same as ToSpotTrack, except the status reads "PLAY NOW" instead of the scheduled time.
        /// </summary>
        private PlaylistTrack ToPlayNowSpotTrack(SpotScheduleItem schedule)
        {
            return new PlaylistTrack { Position = 1, StartTime = DateTime.Now.ToString("HH:mm:ss"), Artist = "SPOT", Title = schedule.SpotTitle, Category = RadioCategories.Spots, Duration = "00:00", Player = "AUTO", Status = "PLAY NOW", FileName = schedule.FileName };
        }

        private void QueueSpotSchedulesFirst(IList<SpotScheduleItem> schedulesToQueue, string reason)
        {
            if (schedulesToQueue == null || schedulesToQueue.Count == 0)
            {
                Say("No commercials selected");
                return;
            }
            // The schedules are put in play order first, then inserted in reverse so that order
            // survives at the front of the queue.
            List<SpotScheduleItem> ordered = OrderSpotSchedules(schedulesToQueue).ToList();
            for (int i = ordered.Count - 1; i >= 0; i--) queue.Insert(0, ToPlayNowSpotTrack(ordered[i]));
            // Duplicate removal runs after the inserts, and the number removed is only reported in
            // the status message.
            int duplicatesRemoved = RemoveDuplicateScheduledSpotsFromQueue();
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say(reason + ": queued " + ordered.Count + " spots first" + (duplicatesRemoved > 0 ? " | duplicates removed " + duplicatesRemoved : ""));
        }

        /// <summary>
        /// Returns without any message for a null or empty list. Tracks are ordered by Position,
        /// and those without a file name are skipped. Each queued track's status names the program
        /// list.
        /// </summary>
        private void QueueProgramListFirst(ProgramListItem list, string reason)
        {
            if (list == null || list.Tracks == null || list.Tracks.Count == 0) return;
            List<ProgramTrackItem> ordered = list.Tracks.OrderBy(track => track.Position).ToList();
            for (int i = ordered.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrWhiteSpace(ordered[i].FileName)) continue;
                queue.Insert(0, ToTrack(ordered[i], "PROGRAM " + list.Name));
            }
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say(reason + ": queued program " + list.Name);
        }

        /// <summary>
        /// Ranks below 5 come first, sorted by rank and then title. Rank 5 is shuffled using random
        /// keys. Higher ranks come last, sorted by title. Example: W SECOND, X FIRST, Y with no
        /// order, Z LAST gives X, W, Y, Z.
        /// </summary>
        private IEnumerable<SpotScheduleItem> OrderSpotSchedules(IEnumerable<SpotScheduleItem> schedulesToOrder)
        {
            List<SpotScheduleItem> firsts = schedulesToOrder.Where(schedule => SpotOrderRank(schedule) < 5).OrderBy(schedule => SpotOrderRank(schedule)).ThenBy(schedule => schedule.SpotTitle).ToList();
            List<SpotScheduleItem> unordered = schedulesToOrder.Where(schedule => SpotOrderRank(schedule) == 5).OrderBy(schedule => random.Next()).ToList();
            List<SpotScheduleItem> lasts = schedulesToOrder.Where(schedule => SpotOrderRank(schedule) > 5).OrderBy(schedule => schedule.SpotTitle).ToList();
            return firsts.Concat(unordered).Concat(lasts);
        }

        /// <summary>
        /// Each rank accepts either of two spellings, case-insensitively and with no trimming. A
        /// null schedule or any other value gets rank 5, the unordered middle group.
        /// </summary>
        private static int SpotOrderRank(SpotScheduleItem schedule)
        {
            string value = schedule == null ? string.Empty : schedule.PlayOrder;
            if (string.Equals(value, "ΠΡΩΤΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "FIRST", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(value, "ΔΕΥΤΕΡΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "SECOND", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(value, "ΤΡΙΤΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "THIRD", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(value, "ΤΕΤΑΡΤΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "FOURTH", StringComparison.OrdinalIgnoreCase)) return 4;
            if (string.Equals(value, "ΤΕΛΕΥΤΑΙΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "LAST", StringComparison.OrdinalIgnoreCase)) return 99;
            return 5;
        }

        private void RefillQueue()
        {
            // Refilling happens only in automatic mode, and never while a requested broadcast is
            // live, interrupted, on standby or waiting for audio.
            if (!automatic) return;
            if (ShouldSuppressMusicQueueForBroadcast()) return;
            DateTime now = DateTime.Now;
            int before = queue.Count;
            // The candidates exclude spots and songs whose files IsUnavailableAutoFile rejects.
            autoQueue.Refill(queue, songs.Where(song => !RadioCategories.IsSpots(song.Category)).Where(song => !IsUnavailableAutoFile(song?.FileName)).ToList(), scheduleRules, QueueTarget, now);
            // Only a change in queue length counts as a refill. When nothing was added, the
            // schedule markers are not updated and nothing is saved.
            if (queue.Count == before) return;
            // These record the hour and the rule-pattern signature that this refill used.
            lastScheduleHour = now.Hour;
            lastScheduleSignature = autoQueue.GetPatternSignature(scheduleRules, now);
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
        }

        /// <summary>
        /// Puts newly imported songs at the front, up to QueueTarget of them. Songs already queued,
        /// by path or by artist/title key, are skipped. A null or empty result falls back to a
        /// plain refill.
        /// </summary>
        private void QueueNewEntriesFirst(IEnumerable<Song> importedSongs)
        {
            if (importedSongs == null)
            {
                RefillQueue();
                return;
            }
            List<Song> newEntries = importedSongs
                .Where(song => song != null && !RadioCategories.IsSpots(song.Category))
                .Where(song => !QueueContainsSongIdentity(song))
                .Take(QueueTarget)
                .ToList();
            if (newEntries.Count == 0)
            {
                RefillQueue();
                return;
            }
            // Reversed front-insertion keeps the import order at the head of the queue.
            foreach (Song song in newEntries.AsEnumerable().Reverse())
                queue.Insert(0, ToTrack(song, "NEW ENTRY PRIORITY"));
            // Trimming may remove older automatic tracks at the tail, so the front insertions push
            // the queue no further than the target.
            TrimAutoQueueToTarget();
            RenumberQueue();
            // The queue is topped up only when it is still below the target after trimming.
            if (queue.Count < QueueTarget) RefillQueue();
            SaveLibrary();
            RefreshQueue();
        }

        /// <summary>
        /// A song counts as queued when either its normalized path or its artist/title key matches
        /// a queued track. Blank keys are never compared, so an empty path or title cannot match
        /// every track.
        /// </summary>
        private bool QueueContainsSongIdentity(Song song)
        {
            if (song == null || queue == null) return false;
            string normalizedPath = MusicImportService.NormalizePath(song.FileName);
            string titleKey = TrackTitleKey(song.Artist, song.Title);
            foreach (PlaylistTrack track in queue)
            {
                if (!string.IsNullOrWhiteSpace(normalizedPath) && string.Equals(MusicImportService.NormalizePath(track.FileName), normalizedPath, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrWhiteSpace(titleKey) && string.Equals(TrackTitleKey(track.Artist, track.Title), titleKey, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each pass removes the automatic track nearest the end. It stops when none remain, so
        /// manual, program or spot tracks can leave the queue above QueueTarget.
        /// </summary>
        private void TrimAutoQueueToTarget()
        {
            while (queue != null && queue.Count > QueueTarget)
            {
                int index = -1;
                for (int i = queue.Count - 1; i >= 0; i--)
                {
                    if (!IsAutoGeneratedQueueTrack(queue[i])) continue;
                    index = i;
                    break;
                }
                if (index < 0) return;
                queue.RemoveAt(index);
            }
        }

        private static bool IsAutoGeneratedQueueTrack(PlaylistTrack track)
        {
            if (track == null || string.IsNullOrWhiteSpace(track.Status)) return false;
            // A track is automatic when its status starts with "AUTO" or with NewEntryCategory,
            // ignoring case.
            return track.Status.StartsWith("AUTO", StringComparison.OrdinalIgnoreCase) || track.Status.StartsWith(NewEntryCategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only spot tracks are ever held. This needs a requested broadcast that is either in a
        /// suppressing state or inside the spot-priority window for the current time.
        /// </summary>
        private bool ShouldHoldMusicQueueForBroadcast(PlaylistTrack track)
        {
            if (!IsSpotTrack(track)) return false;
            if (!broadcastRequested) return false;
            return ShouldSuppressMusicQueueForBroadcast() || IsBroadcastSpotPriorityWindow(DateTime.Now);
        }

        private bool ShouldSuppressMusicQueueForBroadcast()
        {
            if (!broadcastRequested) return false;
            // Any one of these four states suppresses music, but only while a broadcast is
            // requested.
            return broadcasting || broadcastInterruptedForSpots || broadcastStandby || broadcastWaitingForAudio;
        }

        private void ClearQueuedSongsForBroadcast(bool refresh)
        {
            if (queue == null) return;
            bool changed = false;
            // The loop runs backwards so RemoveAt does not shift the indices still to be visited.
            // Every non-spot track is removed.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if (IsSpotTrack(queue[i])) continue;
                queue.RemoveAt(i);
                changed = true;
            }
            // Renumbering and saving happen only if something was removed. Redrawing the queue is
            // left to the caller through the refresh flag.
            if (!changed) return;
            RenumberQueue();
            SaveLibrary();
            if (refresh) RefreshQueue();
        }
    }
}
