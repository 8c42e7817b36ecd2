/*
 * Keeps the on-air queue grid, the played history and the two decks in step. RefreshQueue draws
 * queue and history side by side, one row per index, and skips the rebuild when a text signature
 * of both lists is unchanged. Queue edits from buttons and drag-and-drop change the queue list,
 * renumber it, save the library and then redraw. A song loaded by hand on a deck is marked manual,
 * so the next Play or NextMix puts it on air through TryPlayManualLoadedDeckAsNext before the
 * queue is used. The mode handlers and ApplyStartupMode set the shared automatic and broadcast
 * flags before they start playback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Forms;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the grid from the queue and history lists. Row i shows queue[i] in the first
        /// five columns and history[i] in the last, so both lists share one set of rows.
        /// </summary>
        private void RefreshQueue()
        {
            if (queueGrid == null)
            {
                return;
            }
            // The grid is as long as the longer list. For example, a queue of 8 and a history of
            // 25 give 25 rows, and rows 9 to 25 have empty queue cells.
            int rows = Math.Max(queue.Count, history == null ? 0 : history.Count);
            string signature = BuildQueueRenderSignature(rows);
            // A matching signature alone is not enough: the row-count check forces a rebuild if
            // the grid's rows were changed outside this method.
            if (string.Equals(signature, lastQueueRenderSignature, StringComparison.Ordinal) && queueGrid.Rows.Count == rows)
            {
                return;
            }
            // Handle is read only when it already exists, because reading it would otherwise
            // create the window handle. Without a handle there is nothing to paint.
            bool canPaint = queueGrid.IsHandleCreated;
            if (canPaint)
            {
                SendMessage(queueGrid.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            }
            // Layout and painting are held off while every row is re-added. The finally block
            // restores both even if adding a row throws.
            queueGrid.SuspendLayout();
            try
            {
            queueGrid.Rows.Clear();
            for (int i = 0; i < rows; i++)
            {
                PlaylistTrack track = i < queue.Count ? queue[i] : null;
                PlaylistTrack old = history != null && i < history.Count ? history[i] : null;
                int index = queueGrid.Rows.Add(
                    track == null ? string.Empty : (i + 1).ToString(),
                    track == null ? string.Empty : track.Artist,
                    track == null ? string.Empty : track.Title,
                    track == null ? string.Empty : track.Category,
                    track == null ? string.Empty : track.Status,
                    FormatHistory(old));
                // The Tag holds the queue track itself, or null on history-only rows. The remove,
                // select and play handlers read this Tag and skip rows where it is null.
                queueGrid.Rows[index].Tag = track;
                LockGridRowHeight(queueGrid.Rows[index]);
                ApplyQueueRowStyle(queueGrid.Rows[index], track);
            }
                // The signature is stored only after the loop finishes, so a rebuild that failed
                // part way is tried again on the next call.
                lastQueueRenderSignature = signature;
            }
            finally
            {
                queueGrid.ResumeLayout(false);
                if (canPaint)
                {
                    SendMessage(queueGrid.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
                    queueGrid.Invalidate();
                }
            }
        }

        /// <summary>
        /// Builds a text key of what the grid would show: the row count, then for each row the
        /// queue track's fields, "=&gt;", the history track's fields and a newline. Position is not
        /// part of the key because the number column comes from the row index.
        /// </summary>
        private string BuildQueueRenderSignature(int rows)
        {
            StringBuilder signature = new StringBuilder();
            signature.Append(rows).Append('|');
            for (int i = 0; i < rows; i++)
            {
                PlaylistTrack track = i < queue.Count ? queue[i] : null;
                PlaylistTrack old = history != null && i < history.Count ? history[i] : null;
                AppendTrackSignature(signature, track);
                signature.Append("=>");
                AppendTrackSignature(signature, old);
                signature.Append('\n');
            }
            return signature.ToString();
        }

        /// <summary>
        /// A missing track is written as "-". Otherwise five fields are joined with '|', including
        /// FileName, so two entries with the same text but different files still differ.
        /// </summary>
        private static void AppendTrackSignature(StringBuilder builder, PlaylistTrack track)
        {
            if (track == null)
            {
                builder.Append('-');
                return;
            }
            builder.Append(track.Artist).Append('|')
                .Append(track.Title).Append('|')
                .Append(track.Category).Append('|')
                .Append(track.Status).Append('|')
                .Append(track.FileName);
        }

        /// <summary>
        /// Colours a row by the first test that matches: spot, then program, then new entry. Any
        /// other row keeps the grid's default style. Rows are freshly added after Rows.Clear, so no
        /// old colours carry over.
        /// </summary>
        private void ApplyQueueRowStyle(DataGridViewRow row, PlaylistTrack track)
        {
            if (row == null)
            {
                return;
            }
            // One bold font serves every styled row of every refresh.
            if (queueBoldFont == null)
            {
                // The bold font is made from the grid font the first time a row is styled. It is
                // then kept in the field and not rebuilt.
                queueBoldFont = new Font(queueGrid.Font, FontStyle.Bold);
            }
            if (IsSpotTrack(track))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(0, 138, 64);
                row.DefaultCellStyle.ForeColor = Color.White;
                row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 190, 86);
                row.DefaultCellStyle.SelectionForeColor = Color.White;
                row.DefaultCellStyle.Font = queueBoldFont;
                return;
            }
            if (IsProgramTrack(track))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(148, 124, 0);
                row.DefaultCellStyle.ForeColor = Color.White;
                row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 178, 0);
                row.DefaultCellStyle.SelectionForeColor = Color.Black;
                row.DefaultCellStyle.Font = queueBoldFont;
                return;
            }
            if (IsNewEntryQueueTrack(track))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(88, 47, 150);
                row.DefaultCellStyle.ForeColor = Color.White;
                row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(126, 63, 181);
                row.DefaultCellStyle.SelectionForeColor = Color.White;
                row.DefaultCellStyle.Font = queueBoldFont;
            }
        }

        /// <summary>
        /// Gives "Artist - Title" for the history column. The trim removes the separator when one
        /// side is empty, so an empty artist and the title "Song" give "Song" rather than " -
        /// Song". It also trims spaces and dashes at the outer ends of the title.
        /// </summary>
        private static string FormatHistory(PlaylistTrack track)
        {
            if (track == null)
            {
                return string.Empty;
            }
            return (track.Artist + " - " + track.Title).Trim(' ', '-');
        }

        /// <summary>
        /// Produces the deck label. Line one is the artist and line two is the title, with " /
        /// category" added when a category is set.
        /// </summary>
        private static string FormatDeckSongText(Song song)
        {
            if (song == null)
            {
                return "No track loaded";
            }
            string artist = string.IsNullOrWhiteSpace(song.Artist) ? string.Empty : song.Artist.Trim();
            string title = string.IsNullOrWhiteSpace(song.Title) ? string.Empty : song.Title.Trim();
            string category = string.IsNullOrWhiteSpace(song.Category) ? string.Empty : song.Category.Trim();
            if (title.Length == 0)
            {
                // With no title, the file name without its folder and extension is used. For
                // example, artist "X", no title, file "C:\a\b.mp3" and category "Pop" give "X\nb /
                // Pop".
                title = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(song.FileName) ? string.Empty : song.FileName.Trim());
            }
            string second = category.Length == 0 ? title : title + " / " + category;
            if (artist.Length == 0)
            {
                return second;
            }
            return artist + "\n" + second;
        }

        /// <summary>
        /// A track counts as a spot when its category is the spots category, its artist is exactly
        /// "SPOT", or its status begins with "SPOT". All three tests ignore case.
        /// </summary>
        private static bool IsSpotTrack(PlaylistTrack track)
        {
            if (track == null)
            {
                return false;
            }
            if (RadioCategories.IsSpots(track.Category))
            {
                return true;
            }
            if (string.Equals(track.Artist, "SPOT", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return !string.IsNullOrWhiteSpace(track.Status) &&
                   track.Status.StartsWith("SPOT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The status must begin with "PLAY NOW". Such a status cannot also begin with "SPOT", so
        /// in practice the spot test is met here through the category or the artist.
        /// </summary>
        private static bool IsPlayNowSpotTrack(PlaylistTrack track)
        {
            return IsSpotTrack(track) &&
                   !string.IsNullOrWhiteSpace(track.Status) &&
                   track.Status.StartsWith("PLAY NOW", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsJingleTrack(PlaylistTrack track)
        {
            if (track == null)
            {
                return false;
            }
            if (RadioCategories.IsJingles(track.Category))
            {
                return true;
            }
            if (string.Equals(track.Artist, "JINGLE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return !string.IsNullOrWhiteSpace(track.Status) &&
                   track.Status.StartsWith("JINGLE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The prefix includes a trailing space. ProgramNameFromStatus relies on that length when
        /// it cuts the prefix off.
        /// </summary>
        private static bool IsProgramTrack(PlaylistTrack track)
        {
            return track != null &&
                   !string.IsNullOrWhiteSpace(track.Status) &&
                   track.Status.StartsWith("PROGRAM ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the status against NewEntryCategory as a prefix, ignoring case. A null track or
        /// a blank status gives false.
        /// </summary>
        private static bool IsNewEntryQueueTrack(PlaylistTrack track)
        {
            return track != null &&
                   !string.IsNullOrWhiteSpace(track.Status) &&
                   track.Status.StartsWith(NewEntryCategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the disk on every call, so the answer can change between calls if the file is
        /// moved.
        /// </summary>
        private bool IsPlayableTrackFile(PlaylistTrack track)
        {
            return track != null && !string.IsNullOrWhiteSpace(track.FileName) && File.Exists(track.FileName);
        }

        /// <summary>
        /// Paths are compared after MusicImportService.NormalizePath. A path that normalizes to
        /// empty is never reported as unavailable.
        /// </summary>
        private bool IsUnavailableAutoFile(string fileName)
        {
            string normalized = MusicImportService.NormalizePath(fileName);
            return normalized.Length > 0 && unavailableAutoFiles.Contains(normalized);
        }

        /// <summary>
        /// Drops a track whose file is missing. A non-spot file is added to unavailableAutoFiles,
        /// so IsUnavailableAutoFile reports it from then on. Spot files are never added there.
        /// </summary>
        private void SkipUnavailableTrack(PlaylistTrack track)
        {
            if (track == null)
            {
                return;
            }
            string normalized = MusicImportService.NormalizePath(track.FileName);
            if (!IsSpotTrack(track) && normalized.Length > 0)
            {
                unavailableAutoFiles.Add(normalized);
            }
            if (queue != null && queue.Contains(track))
            {
                queue.Remove(track);
            }
            // The queue is renumbered, saved and redrawn even when the track was not in it, so
            // Position values stay 1-based and match the saved list.
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say("MISSING FILE - skipped: " + track.Artist + " - " + track.Title);
        }

        private static string ProgramNameFromStatus(PlaylistTrack track)
        {
            if (!IsProgramTrack(track))
            {
                return string.Empty;
            }
            // Cuts off the "PROGRAM " prefix and trims what is left. For example, "PROGRAM Morning
            // Show" gives "Morning Show".
            return track.Status.Substring("PROGRAM ".Length).Trim();
        }

        /// <summary>
        /// Moves the on-air track into history and clears currentTrack, so calling this twice adds
        /// only one entry.
        /// </summary>
        private void AddCurrentToHistory()
        {
            if (currentTrack == null)
            {
                return;
            }
            AddToHistory(currentTrack);
            currentTrack = null;
        }

        private void AddToHistory(PlaylistTrack track)
        {
            if (track == null)
            {
                return;
            }
            if (history == null)
            {
                history = new List<PlaylistTrack>();
            }
            // History holds a new copy at the front, with Position 1, the current clock time as
            // StartTime and the status "PLAYED". Later edits to the source track do not reach this
            // entry.
            history.Insert(0, new PlaylistTrack
            {
                Position = 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = track.Duration,
                Player = track.Player,
                Status = "PLAYED",
                FileName = track.FileName,
                CueStartMilliseconds = track.CueStartMilliseconds,
                CueEndMilliseconds = track.CueEndMilliseconds
            });
            // History keeps at most 25 entries. The oldest ones are dropped from the end.
            while (history.Count > 25)
            {
                history.RemoveAt(history.Count - 1);
            }
        }

        private void RemoveQueueRows(object sender, EventArgs e)
        {
            // Collects the Tags of the selected rows, from highest index to lowest. OfType drops
            // history-only rows, whose Tag is null, so the count in the message covers queue items
            // only.
            List<PlaylistTrack> selected = queueGrid.SelectedRows.Cast<DataGridViewRow>().OrderByDescending(r => r.Index).Select(r => r.Tag).OfType<PlaylistTrack>().ToList();
            // Items are removed by value from the queue list, not by their row index.
            foreach (PlaylistTrack track in selected) queue.Remove(track);
            RenumberQueue();
            RefillQueue();
            SaveLibrary();
            RefreshQueue();
            Say("Removed " + selected.Count + " queue items");
        }

        private void MoveQueueUp(object sender, EventArgs e)
        {
            // The scroll position is read before RefreshQueue rebuilds the rows, so the view can
            // be put back afterwards.
            int firstDisplayed = GetQueueFirstDisplayedRowIndex();
            // Ascending order moves the upper row of a selected block first, so each lower row
            // moves into the slot just freed. A row at index 0 stays put, and so does a row right
            // below a selected row that stayed. History-only rows are excluded.
            List<int> selected = queueGrid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).Where(index => index < queue.Count).OrderBy(index => index).ToList();
            List<int> selectedAfter = new List<int>();
            foreach (int index in selected)
            {
                // Worked example: with rows {0,1,3} selected, row 0 stays, row 1 stays because row
                // 0 is already in selectedAfter, and row 3 moves to 2. The selection afterwards is
                // {0,1,2}. Each move saves the library through MoveQueueItem.
                if (index > 0 && !selectedAfter.Contains(index - 1))
                {
                    MoveQueueItem(index, index - 1);
                    selectedAfter.Add(index - 1);
                }
                else
                {
                    selectedAfter.Add(index);
                }
            }
            RefreshQueue();
            // Selects the moved rows again and restores the earlier scroll position instead of
            // scrolling to the first selected row.
            SelectQueueRows(selectedAfter, firstDisplayed);
        }

        private void MoveQueueDown(object sender, EventArgs e)
        {
            int firstDisplayed = GetQueueFirstDisplayedRowIndex();
            // Descending order is the mirror of MoveQueueUp, so the lowest row of a block moves
            // first. The last queue row stays put, and so does a row right above a selected row
            // that stayed.
            List<int> selected = queueGrid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).Where(index => index < queue.Count).OrderByDescending(index => index).ToList();
            List<int> selectedAfter = new List<int>();
            foreach (int index in selected)
            {
                // Worked example with 5 queue items: a selection of {4,3,1} leaves 4 in place
                // because it is the last item, leaves 3 in place because 4 is already in
                // selectedAfter, and moves 1 to 2.
                if (index < queue.Count - 1 && !selectedAfter.Contains(index + 1))
                {
                    MoveQueueItem(index, index + 1);
                    selectedAfter.Add(index + 1);
                }
                else
                {
                    selectedAfter.Add(index);
                }
            }
            RefreshQueue();
            SelectQueueRows(selectedAfter, firstDisplayed);
        }

        /// <summary>
        /// Returns the top visible row. It clamps the -1 that the grid reports when no row is
        /// shown, and returns 0 on any exception.
        /// </summary>
        private int GetQueueFirstDisplayedRowIndex()
        {
            if (queueGrid == null || queueGrid.Rows.Count == 0)
            {
                return 0;
            }
            try
            {
                return Math.Max(0, queueGrid.FirstDisplayedScrollingRowIndex);
            }
            catch
            {
                return 0;
            }
        }

        private void RestoreQueueFirstDisplayedRowIndex(int index)
        {
            if (queueGrid == null || queueGrid.Rows.Count == 0)
            {
                return;
            }
            try
            {
                // Clamps the index into the existing rows. For example, an index of 30 on a 10-row
                // grid scrolls to row 9. Errors from the grid are swallowed.
                int safeIndex = Math.Max(0, Math.Min(index, queueGrid.Rows.Count - 1));
                queueGrid.FirstDisplayedScrollingRowIndex = safeIndex;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passing -1 makes the overload below scroll to the first selected row instead of
        /// restoring a saved position.
        /// </summary>
        private void SelectQueueRows(IEnumerable<int> indexes)
        {
            SelectQueueRows(indexes, -1);
        }

        private void SelectQueueRows(IEnumerable<int> indexes, int firstDisplayed)
        {
            if (queueGrid == null || indexes == null)
            {
                return;
            }
            queueGrid.ClearSelection();
            int first = -1;
            List<int> selected = new List<int>();
            // Indexes are de-duplicated and sorted. Any index outside the grid, or pointing at a
            // history-only row past the queue, is skipped.
            foreach (int index in indexes.Distinct().OrderBy(index => index))
            {
                if (index < 0 || index >= queueGrid.Rows.Count || index >= queue.Count)
                {
                    continue;
                }
                queueGrid.Rows[index].Selected = true;
                selected.Add(index);
                if (first < 0)
                {
                    first = index;
                }
            }
            // CurrentCell needs at least one column. It also moves the grid's focus row to the
            // first selected row.
            if (first >= 0 && queueGrid.Columns.Count > 0)
            {
                queueGrid.CurrentCell = queueGrid.Rows[first].Cells[0];
                // Setting CurrentCell selects its row alone, so the other rows are selected again.
                foreach (int index in selected) queueGrid.Rows[index].Selected = true;
                // A caller-supplied scroll position wins. Otherwise the view scrolls so the first
                // selected row is at the top.
                if (firstDisplayed >= 0)
                {
                    RestoreQueueFirstDisplayedRowIndex(firstDisplayed);
                }
                else
                {
                    RestoreQueueFirstDisplayedRowIndex(first);
                }
            }
        }

        private void SaveQueueClick(object sender, EventArgs e)
        {
            SaveLibrary();
            Say("Playlist saved");
        }

        private void ClearQueue(object sender, EventArgs e)
        {
            // The queue is emptied first and RefillQueue then runs, so the saved and displayed
            // queue is whatever RefillQueue leaves.
            queue.Clear();
            RefillQueue();
            SaveLibrary();
            RefreshQueue();
        }

        /// <summary>
        /// Out-of-range or equal indexes do nothing. The item is removed first, so toIndex is a
        /// position in the shortened list. For example, moving 1 to 3 in [a,b,c,d] gives [a,c,d,b].
        /// The grid is not redrawn here; callers call RefreshQueue.
        /// </summary>
        private void MoveQueueItem(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= queue.Count || toIndex < 0 || toIndex >= queue.Count || fromIndex == toIndex) return;
            PlaylistTrack track = queue[fromIndex];
            queue.RemoveAt(fromIndex);
            queue.Insert(toIndex, track);
            RenumberQueue();
            SaveLibrary();
        }

        private void QueueMouseDown(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hit = queueGrid.HitTest(e.X, e.Y);
            // Stores the row under the pointer as the drag source. Clicks on headers or empty
            // space give -1, which stops a drag from starting.
            queueDragIndex = hit.RowIndex;
        }

        private void QueueMouseMove(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left && queueDragIndex >= 0)
            {
                // The drag carries only the source row index as a boxed int. QueueDragDrop reads
                // it back as that type.
                queueGrid.DoDragDrop(queueDragIndex, DragDropEffects.Move);
            }
        }

        private void QueueDragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        private void QueueDragDrop(object sender, DragEventArgs e)
        {
            // Any drop that does not carry an int, such as files from outside, is ignored.
            if (!e.Data.GetDataPresent(typeof(int))) return;
            int fromIndex = (int)e.Data.GetData(typeof(int));
            Point client = queueGrid.PointToClient(new Point(e.X, e.Y));
            DataGridView.HitTestInfo hit = queueGrid.HitTest(client.X, client.Y);
            // A drop below the last row goes to the end of the queue. With an empty queue, or a
            // target on a history-only row, MoveQueueItem rejects the move as out of range.
            int toIndex = hit.RowIndex < 0 ? queue.Count - 1 : hit.RowIndex;
            MoveQueueItem(fromIndex, toIndex);
            RefreshQueue();
            queueDragIndex = -1;
        }

        /// <summary>
        /// Position is 1-based and follows list order. Every edit to the queue's order calls this
        /// before saving.
        /// </summary>
        private void RenumberQueue()
        {
            for (int i = 0; i < queue.Count; i++) queue[i].Position = i + 1;
        }

        /// <summary>
        /// Loads the first selected library song onto a deck without playing it. Any deck name
        /// other than "A" goes to deck B.
        /// </summary>
        private void LoadSelected(string deck)
        {
            Song song = SelectedSongs().FirstOrDefault();
            if (song == null)
            {
                Say("Select a track first");
                return;
            }
            audio.Load(deck, song);
            PrepareDeckAudioLevel(deck, song, false);
            // manualLoaded is set so the next Play or NextMix puts this song on air through
            // TryPlayManualLoadedDeckAsNext. The slider value is multiplied by 10, so 75 becomes
            // 750, on the 0 to 1000 scale used elsewhere in this file.
            if (deck == "A")
            {
                loadedA = song;
                manualLoadedA = true;
                songA.Text = FormatDeckSongText(song);
                SetDeckOutputVolume("A", volA.Value * 10);
            }
            else
            {
                loadedB = song;
                manualLoadedB = true;
                songB.Text = FormatDeckSongText(song);
                SetDeckOutputVolume("B", volB.Value * 10);
            }
            Say("Loaded on Deck " + deck);
        }

        private void PlayA(object sender, EventArgs e) { ManualPlay("A"); }
        private void PlayB(object sender, EventArgs e) { ManualPlay("B"); }
        private void PauseA(object sender, EventArgs e) { audio.Pause("A"); Say(audio.Status); }
        private void PauseB(object sender, EventArgs e) { audio.Pause("B"); Say(audio.Status); }
        private void StopA(object sender, EventArgs e) { audio.Stop("A"); Say(audio.Status); }
        private void StopB(object sender, EventArgs e) { audio.Stop("B"); Say(audio.Status); }

        /// <summary>
        /// Returns true when it handled the request, including the missing-file case, and false
        /// when no deck has a manual load, so the caller can fall back to its normal play path.
        /// </summary>
        private bool TryPlayManualLoadedDeckAsNext(string requestedDeck)
        {
            string deck = PreferredManualLoadedDeck(requestedDeck);
            if (string.IsNullOrEmpty(deck))
            {
                return false;
            }

            Song loaded = deck == "A" ? loadedA : loadedB;
            if (loaded == null)
            {
                return false;
            }
            // When the loaded file is missing, the manual flag is cleared and true is returned, so
            // the caller does not try to play the deck.
            if (string.IsNullOrWhiteSpace(loaded.FileName) || !File.Exists(loaded.FileName))
            {
                ClearManualLoadedDeck(deck);
                Say("Loaded file not found on Deck " + deck);
                return true;
            }

            monitorAudio.Stop();
            // The broadcasting flag survives only while a broadcast is waiting for audio. In every
            // other case it is switched off.
            bool keepBroadcastBuffer = broadcasting && broadcastWaitingForAudio;
            if (!keepBroadcastBuffer)
            {
                broadcasting = false;
            }
            // Read before AddCurrentToHistory, which sets currentTrack to null.
            bool spotInterruption = IsSpotTrack(currentTrack);
            AddCurrentToHistory();

            // The library entry, when one exists with the same file name, supplies the metadata.
            // The copy built below is what gets loaded and shown.
            Song librarySong = FindSongByFileName(loaded.FileName);
            Song playbackSong = BuildLoadedPlaybackSong(loaded, librarySong);
            PrepareDeckAudioLevel(deck, playbackSong, false);
            audio.Load(deck, playbackSong);
            bool deckAlreadyActive = string.Equals(activeDeck, deck, StringComparison.OrdinalIgnoreCase);
            // The deck starts at full level when no deck is active or it is already the active
            // deck. Otherwise it starts silent and is raised later by the switch or fade chosen
            // below. The level is set both before and after Play.
            int deckLevel = string.IsNullOrEmpty(activeDeck) || deckAlreadyActive ? 1000 : 0;
            SetDeckOutputVolume(deck, deckLevel);
            audio.Play(deck);
            SetDeckOutputVolume(deck, deckLevel);

            if (deck == "A")
            {
                loadedA = playbackSong;
                manualLoadedA = false;
                songA.Text = FormatDeckSongText(playbackSong);
            }
            else
            {
                loadedB = playbackSong;
                manualLoadedB = false;
                songB.Text = FormatDeckSongText(playbackSong);
            }
            ClearManualLoadedDeck(deck);

            currentTrackStartedAt = DateTime.Now;
            // The new on-air record uses Position 0, the start time just taken and the status "ON
            // AIR". AddCurrentToHistory later copies it into history.
            currentTrack = new PlaylistTrack
            {
                Position = 0,
                StartTime = currentTrackStartedAt.ToString("HH:mm:ss"),
                Artist = playbackSong.Artist,
                Title = playbackSong.Title,
                Category = playbackSong.Category,
                Duration = playbackSong.Duration,
                Player = deck,
                Status = "ON AIR",
                FileName = playbackSong.FileName,
                CueStartMilliseconds = playbackSong.CueStartMilliseconds,
                CueEndMilliseconds = playbackSong.CueEndMilliseconds
            };
            autoQueue.RememberPlayed(currentTrack, DateTime.Now);
            // Removes the first non-spot queue entry with the same file, so the queue does not
            // play this song again.
            RemoveFirstQueueMatchForSong(playbackSong);

            RefillQueue();
            RefreshQueue();
            // Three ways to take over: with no active deck or the same deck, the deck simply
            // becomes active at full level; when it cuts into a spot, the switch has no fade; in
            // any other case the change is a crossfade.
            if (string.IsNullOrEmpty(activeDeck) || deckAlreadyActive)
            {
                activeDeck = deck;
                nextDeck = deck == "A" ? "B" : "A";
                SetDeckOutputVolume(activeDeck, 1000);
            }
            else if (spotInterruption)
            {
                SwitchDeckWithoutFade(deck);
            }
            else
            {
                StartFade(deck);
            }
            ResetAutoWatchdog();
            UpdateMode();
            RestoreActiveDeckAudio();
            Say("ON AIR LOADED: " + playbackSong.Artist + " - " + playbackSong.Title);
            return true;
        }

        /// <summary>
        /// Picks which deck's manual load to use, in this order: the requested deck, nextDeck, the
        /// deck other than the active one, then A, then B. For example, with a null request, an
        /// unloaded nextDeck B and active deck B, deck A is tried third.
        /// </summary>
        private string PreferredManualLoadedDeck(string requestedDeck)
        {
            string deck = NormalizeDeck(requestedDeck);
            if (!string.IsNullOrEmpty(deck) && IsManualLoadedDeck(deck))
            {
                return deck;
            }

            deck = NormalizeDeck(nextDeck);
            if (!string.IsNullOrEmpty(deck) && IsManualLoadedDeck(deck))
            {
                return deck;
            }

            deck = string.Equals(activeDeck, "A", StringComparison.OrdinalIgnoreCase) ? "B" : "A";
            if (IsManualLoadedDeck(deck))
            {
                return deck;
            }

            if (IsManualLoadedDeck("A"))
            {
                return "A";
            }
            if (IsManualLoadedDeck("B"))
            {
                return "B";
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps "a" or "A" to "A" and "b" or "B" to "B". Anything else, null included, becomes an
        /// empty string.
        /// </summary>
        private static string NormalizeDeck(string deck)
        {
            if (string.Equals(deck, "A", StringComparison.OrdinalIgnoreCase))
            {
                return "A";
            }
            if (string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase))
            {
                return "B";
            }
            return string.Empty;
        }

        /// <summary>
        /// Requires the exact uppercase names "A" and "B", and a song must still be loaded on that
        /// deck.
        /// </summary>
        private bool IsManualLoadedDeck(string deck)
        {
            if (deck == "A")
            {
                return manualLoadedA && loadedA != null;
            }
            return deck == "B" && manualLoadedB && loadedB != null;
        }

        private void ClearManualLoadedDeck(string deck)
        {
            if (deck == "A")
            {
                manualLoadedA = false;
                return;
            }
            if (deck == "B")
            {
                manualLoadedB = false;
            }
        }

        /// <summary>
        /// Builds a new Song from the library entry, or from the loaded song when there is no
        /// library entry. If the chosen cue end is not after the cue start, for example 0 and 0,
        /// the loaded song's cue points are used instead.
        /// </summary>
        private Song BuildLoadedPlaybackSong(Song loaded, Song librarySong)
        {
            Song source = librarySong ?? loaded;
            Song song = new Song
            {
                Artist = source.Artist,
                Title = source.Title,
                Category = source.Category,
                Duration = source.Duration,
                FileName = source.FileName,
                CueStartMilliseconds = source.CueStartMilliseconds,
                CueEndMilliseconds = source.CueEndMilliseconds,
                AudioLevelScanned = source.AudioLevelScanned,
                AudioLevelRms = source.AudioLevelRms,
                AudioPeakLevel = source.AudioPeakLevel
            };
            if (song.CueEndMilliseconds <= song.CueStartMilliseconds)
            {
                song.CueStartMilliseconds = loaded.CueStartMilliseconds;
                song.CueEndMilliseconds = loaded.CueEndMilliseconds;
            }
            return song;
        }

        /// <summary>
        /// Paths are compared after normalization, ignoring case. Spots are skipped and at most one
        /// entry is removed.
        /// </summary>
        private void RemoveFirstQueueMatchForSong(Song song)
        {
            if (queue == null || song == null)
            {
                return;
            }
            string normalized = MusicImportService.NormalizePath(song.FileName);
            if (normalized.Length == 0)
            {
                return;
            }
            for (int i = 0; i < queue.Count; i++)
            {
                PlaylistTrack track = queue[i];
                if (IsSpotTrack(track))
                {
                    continue;
                }
                if (string.Equals(MusicImportService.NormalizePath(track.FileName), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    queue.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// A pending manual load wins. Otherwise whatever song is on the deck plays, and every
        /// broadcast and automatic flag is cleared, so a manual play leaves both AutoDJ and
        /// broadcast mode.
        /// </summary>
        private void ManualPlay(string deck)
        {
            if (TryPlayManualLoadedDeckAsNext(deck))
            {
                return;
            }
            Song song = deck == "A" ? loadedA : loadedB;
            if (song == null)
            {
                Say("Load a track on this deck first");
                return;
            }
            monitorAudio.Stop();
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            SuppressCurrentBroadcastSchedule(DateTime.Now);
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastInterruptedForSpots = false;
            broadcasting = false;
            automatic = false;
            KeepBroadcastHotStandbySilent(DateTime.Now);
            audio.Play(deck);
            activeDeck = deck;
            nextDeck = deck == "A" ? "B" : "A";
            UpdateMode();
            Say(audio.Status);
        }

        /// <summary>
        /// Clears the broadcast state and turns on automatic mode. Playback starts only when no
        /// deck is active or the active deck is not playing, so a song already on air is not cut
        /// off.
        /// </summary>
        private void AutoMode(object sender, EventArgs e)
        {
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            SuppressCurrentBroadcastSchedule(DateTime.Now);
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastInterruptedForSpots = false;
            automatic = true;
            broadcasting = false;
            KeepBroadcastHotStandbySilent(DateTime.Now);
            RefillQueue();
            UpdateMode();
            if (string.IsNullOrEmpty(activeDeck) || !audio.IsPlaying(activeDeck))
            {
                PlayNext(false);
            }
        }

        private void ManualMode(object sender, EventArgs e)
        {
            automatic = false;
            UpdateMode();
            Say("Manual mode");
        }

        /// <summary>
        /// The settings are normalized before the dialog receives the auto-cue mode and again after
        /// it closes. Nothing changes or is saved unless the dialog returns OK.
        /// </summary>
        private void OpenStartupSettings(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Advanced startup/settings are available in AIR PLAY PRO."))
            {
                return;
            }
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            using (StartupSettingsForm form = new StartupSettingsForm(startupMode, autoDjSettings.AutoCueMode, SelectStationLogo, ClearStationLogo))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                startupMode = NormalizeStartupMode(form.SelectedMode);
                autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
                autoDjSettings.AutoCueMode = NormalizeAutoCueMode(form.SelectedAutoCueMode);
                autoQueue.ApplySettings(autoDjSettings);
                SaveLibrary();
                Say("Startup mode: " + StartupModeLabel(startupMode) + " | Auto cue: " + AutoCueModeLabel(autoDjSettings.AutoCueMode));
            }
        }

        /// <summary>
        /// Chooses the startup path: manual resets the decks and flags, broadcast starts only when
        /// a stream URL is set, and any other mode goes to AutoStartup. Exceptions are written to
        /// the log file instead of stopping startup.
        /// </summary>
        private void ApplyStartupMode()
        {
            try
            {
                startupMode = NormalizeStartupMode(startupMode);
                if (startupMode == StartupModeManual)
                {
                    automatic = false;
                    broadcasting = false;
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    activeDeck = null;
                    nextDeck = "A";
                    UpdateMode();
                    Say("Manual mode");
                    return;
                }
                if (startupMode == StartupModeBroadcast)
                {
                    broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
                    // Without a stream URL the method only reports it and returns, so nothing
                    // starts playing and it does not fall back to AutoDJ.
                    if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
                    {
                        Say("Broadcast startup needs stream settings");
                        return;
                    }
                    broadcastRequested = true;
                    broadcastScheduleControlled = false;
                    broadcastScheduleSuppressedUntil = DateTime.MinValue;
                    broadcastFallbackToAuto = false;
                    broadcastInterruptedForSpots = false;
                    broadcastRetryAt = DateTime.MinValue;
                    BeginBroadcastNow("startup broadcast");
                    return;
                }
                AutoStartup();
            }
            catch (Exception ex)
            {
                WriteRuntimeLog("NortaRex-startup-error.log", ex);
                Say("Startup recovered. Check NortaRex-startup-error.log");
            }
        }

        /// <summary>
        /// Turns on AutoDJ with a fresh queue. PlayNext runs from deck A only when the refill left
        /// at least one item in the queue.
        /// </summary>
        private void AutoStartup()
        {
            try
            {
                automatic = true;
                broadcasting = false;
                PrepareFreshAutoStartupQueue();
                RefillQueue();
                UpdateMode();
                if (queue.Count > 0)
                {
                    activeDeck = null;
                    nextDeck = "A";
                    PlayNext(false);
                }
                Say("AutoDJ started with queue " + queue.Count + "/" + QueueTarget);
            }
            catch (Exception ex)
            {
                WriteRuntimeLog("NortaRex-startup-error.log", ex);
                Say("Startup recovered. Check NortaRex-startup-error.log");
            }
        }

        /// <summary>
        /// Gives the auto queue the count of non-spot songs whose files are not known to be
        /// missing. Any queue saved from earlier is then cleared and saved empty, so the startup
        /// refill builds a new one.
        /// </summary>
        private void PrepareFreshAutoStartupQueue()
        {
            List<Song> eligible = songs == null
                ? new List<Song>()
                : songs.Where(song => !RadioCategories.IsSpots(song.Category))
                       .Where(song => !IsUnavailableAutoFile(song == null ? null : song.FileName))
                       .ToList();

            if (autoQueue != null)
            {
                autoQueue.RandomizeSongStart(eligible.Count);
            }

            if (queue == null || queue.Count == 0)
            {
                return;
            }
            queue.Clear();
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
        }

        /// <summary>
        /// A manual load on any deck takes priority over the queue, chosen by
        /// PreferredManualLoadedDeck with no requested deck.
        /// </summary>
        private void NextMix(object sender, EventArgs e)
        {
            if (TryPlayManualLoadedDeckAsNext(null))
            {
                return;
            }
            PlayNext(true);
        }

        /// <summary>
        /// Plays the track in the grid's current row. History-only rows have a null Tag, so
        /// selecting one does nothing.
        /// </summary>
        private void PlaySelectedQueueTrack()
        {
            PlaylistTrack track = queueGrid.CurrentRow == null ? null : queueGrid.CurrentRow.Tag as PlaylistTrack;
            if (track == null)
            {
                return;
            }
            PlayTrack(track, true);
        }
    }
}
