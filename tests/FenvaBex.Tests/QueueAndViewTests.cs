/*
 * Drives MainForm's queue, play modes, IMPORT SONG and SCHEDULE INFO dialogs and library grid as a
 * user would. Each test starts from App.CreateFresh and adds songs straight into the form's song
 * list. It then presses buttons by caption through Ui.Click or Ui.Press, or calls handlers such as
 * QueueDragDrop and LibraryHeaderMouseClick with built event arguments. Dialogs are opened through
 * Ui.Drive, which runs the given action on the open dialog. Pump lets timers and audio run on the
 * test thread for a while, and AssertNumbered checks after every change that queue positions and
 * grid rows still match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Forms;
using FenvaBex.Models;
using Xunit;

namespace FenvaBex.Tests
{
    /// <summary>
    /// MainForm's queue buttons, play modes, IMPORT SONG, SCHEDULE INFO and the library view.
    /// </summary>
    public class QueueAndViewTests
    {
        [Fact]
        public void QueueButtonsAddFirstMoveDragRemoveAndRefillToTwentyEight()
        {
            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                for (int i = 1; i <= 32; i++)
                {
                    songs.Add(new Song { Id = i, Artist = "Artist " + i, Title = "Title " + i, Category = "Pop", FileName = "/nowhere/" + i + ".wav" });
                }
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                DataGridView grid = Priv.Get<DataGridView>(form, "queueGrid");
                // A MANUAL track added before CLEAR, which takes it out too.
                queue.Add(new PlaylistTrack { Title = "Hand", Status = "MANUAL", FileName = "/nowhere/1.wav" });

                Ui.Click(form, "CLEAR");
                // CLEAR empties the queue, and the refill brings it to 28 auto tracks.
                Assert.Equal(28, queue.Count);
                Assert.All(queue, track => Assert.Equal("AUTO REFILL", track.Status));

                Priv.Call(form, "RefreshLibrary");
                DataGridView library = Priv.Get<DataGridView>(form, "libraryGrid");
                // Row 5 is selected before row 2, yet ADD FIRST queues them in grid order, row 2
                // first, and the queue grows to 30.
                library.Rows[5].Selected = true;
                library.Rows[2].Selected = true;
                Ui.Click(form, "ADD FIRST");
                // Each row's Tag holds its Song, whose FileName the queued track carries.
                Assert.Equal(new[] { library.Rows[2].Tag, library.Rows[5].Tag }.Cast<Song>().Select(song => song.FileName), queue.Take(2).Select(track => track.FileName));
                Assert.Equal(new[] { "MANUAL", "MANUAL", "AUTO REFILL" }, queue.Take(3).Select(track => track.Status));
                Assert.Equal("Added 2 tracks first in queue", Priv.Get<Label>(form, "status").Text);
                AssertNumbered(queue, grid);

                // The top row and the bottom row stay put.
                List<PlaylistTrack> q = queue.ToList();
                // Row 0 cannot move up; row 3 moves to 2, and the selection follows it.
                Select(grid, 0, 3);
                Ui.Click(form, "MOVE UP");
                Assert.Equal(new[] { q[0], q[1], q[3], q[2] }, queue.Take(4));
                Assert.Equal(new[] { 0, 2 }, grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).OrderBy(index => index));
                // From q0, q1, q3, q2: row 0 swaps with row 1 and row 2 with row 3, giving q1, q0,
                // q2, q3, while the last row, 29, stays.
                Select(grid, 0, 2, 29);
                Ui.Click(form, "MOVE DOWN");
                Assert.Equal(new[] { q[1], q[0], q[2], q[3] }, queue.Take(4));
                Assert.Same(q[29], queue[29]);
                AssertNumbered(queue, grid);

                // A drag of row 0 dropped on row 2.
                Rectangle target = grid.GetRowDisplayRectangle(2, false);
                Point drop = grid.PointToScreen(new Point(target.X + 5, target.Y + 5));
                Priv.Call(form, "QueueDragDrop", grid, new DragEventArgs(new DataObject(0), 0, drop.X, drop.Y, DragDropEffects.Move, DragDropEffects.Move));
                // q1 leaves row 0 and is put back at row 2: q0, q2, q1, q3.
                Assert.Equal(new[] { q[0], q[2], q[1], q[3] }, queue.Take(4));
                AssertNumbered(queue, grid);
                // A selected block at the top or the bottom stays whole and selected.
                List<PlaylistTrack> before = queue.ToList();
                Select(grid, 0, 1);
                Ui.Click(form, "MOVE UP");
                Select(grid, 28, 29);
                Ui.Click(form, "MOVE DOWN");
                Assert.Equal(before, queue);
                // The bottom block keeps its selection on rows 28 and 29.
                Assert.Equal(new[] { 28, 29 }, grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).OrderBy(index => index));

                // Five of thirty go and the refill brings the queue back to 28.
                List<PlaylistTrack> removed = new[] { 0, 1, 2, 3, 4 }.Select(i => queue[i]).ToList();
                // 30 minus 5 is 25, so the refill adds 3; Intersect compares references, so none
                // of the removed objects come back.
                Select(grid, 0, 1, 2, 3, 4);
                Ui.Click(form, "REMOVE QUEUE");
                Assert.Equal(28, queue.Count);
                Assert.Empty(queue.Intersect(removed));
                Assert.Equal("Removed 5 queue items", Priv.Get<Label>(form, "status").Text);
                AssertNumbered(queue, grid);
            }
        }

        [Fact]
        public void PlayOnAQueueRowPutsThatTrackOnAir()
        {
            string folder = App.NewFolder();
            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                for (int i = 1; i <= 3; i++)
                {
                    // Real 2 s WAV files from Wav.Write, so the deck can open them.
                    songs.Add(new Song { Artist = "Artist " + i, Title = "Title " + i, Category = "Pop", FileName = Wav.Write(Path.Combine(folder, i + ".wav"), 0, 2, 0) });
                }
                Ui.Click(form, "CLEAR");
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                DataGridView grid = Priv.Get<DataGridView>(form, "queueGrid");
                // The second queue row is the one sent to air.
                PlaylistTrack chosen = queue[1];

                grid.CurrentCell = grid.Rows[1].Cells[0];
                Ui.Click(form, "PLAY", "MOVE UP");

                // It plays on deck A, becomes currentTrack and is taken out of the queue.
                Assert.True(Priv.Get<AudioEngine>(form, "audio").IsPlaying("A"));
                Assert.Equal(chosen.FileName, Priv.Get<PlaylistTrack>(form, "currentTrack").FileName);
                Assert.Equal("ON AIR: " + chosen.Artist + " - " + chosen.Title, Priv.Get<Label>(form, "status").Text);
                Assert.DoesNotContain(chosen, queue);
            }
        }

        [Fact]
        public void ManualStopsTheAdvanceNextMixStartsTheNextAndAutoStartsOnlyWhenNothingPlays()
        {
            string folder = App.NewFolder();
            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                for (int i = 1; i <= 4; i++)
                {
                    songs.Add(new Song { Artist = "Artist " + i, Title = "Title " + i, Category = "Pop", FileName = Wav.Write(Path.Combine(folder, i + ".wav"), 0, 3, 0) });
                }
                // A 0.5 s mix starts the next track 2.2 s before the end, 0.8 s into these.
                Priv.Get<ComboBox>(form, "mixTimeBox").SelectedItem = "0.5 sec";
                AudioEngine audio = Priv.Get<AudioEngine>(form, "audio");
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                Func<PlaylistTrack> current = () => Priv.Get<PlaylistTrack>(form, "currentTrack");
                Button autoButton = Priv.Get<Button>(form, "autoButton");
                // AUTO with nothing playing puts a first track on air.
                Ui.Press(autoButton);
                PlaylistTrack first = current();

                Ui.Click(form, "MANUAL");
                Assert.Equal("Manual mode", Priv.Get<Label>(form, "status").Text);
                Assert.Equal("AUTO RELIEF 28 + PLAY", autoButton.Text);
                // 1.3 s runs past the 0.8 s mix point, yet in manual mode the same track stays on
                // deck A.
                Pump(1300, () => false);
                Assert.Same(first, current());
                Assert.True(audio.IsPlaying("A"));

                PlaylistTrack head = queue[0];
                // NEXT / MIX starts the queue head on the other deck, B.
                Ui.Click(form, "NEXT / MIX");
                Assert.Equal(head.FileName, current().FileName);
                Assert.True(audio.IsPlaying("B"));
                // Waits up to 1.5 s for the fade to end, after which B is the active deck.
                Pump(1500, () => !Priv.Get<bool>(form, "fading"));
                Assert.Equal("B", Priv.Get<string>(form, "activeDeck"));

                // AUTO does not cut the track on air.
                PlaylistTrack second = current();
                Ui.Press(autoButton);
                Assert.Same(second, current());
                Assert.True(Priv.Get<bool>(form, "automatic"));
                Assert.Equal("AUTO RELIEF 28 ON", autoButton.Text);

                // With the active deck stopped AUTO starts the head of the queue.
                Ui.Click(form, "MANUAL");
                // With deck B stopped nothing plays, so AUTO starts the new head on deck A.
                Priv.Call(form, "StopB", null, EventArgs.Empty);
                head = queue[0];
                Ui.Press(autoButton);
                Assert.Equal(head.FileName, current().FileName);
                Assert.True(audio.IsPlaying("A"));
            }
        }

        [Fact]
        public void ImportSongQueuesTheChosenMusicSongFirst()
        {
            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                // A spot and a music song both match "Bakery"; only the music song is imported.
                songs.Add(new Song { Artist = "SPOT", Title = "Bakery", Category = "SPOTS", FileName = "/spots/bakery.wav" });
                songs.Add(new Song { Artist = "Band", Title = "Bakery Song", Category = "Pop", FileName = "/music/bakery.wav" });
                songs.Add(new Song { Artist = "Band", Title = "Other", Category = "Pop", FileName = "/music/other.wav" });
                Ui.Click(form, "CLEAR");
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                List<PlaylistTrack> before = queue.ToList();

                Ui.Drive<ImportSongForm>(form, "OpenImportSong", dialog =>
                {
                    // SELECT with no match leaves the dialog open.
                    Priv.Get<TextBox>(dialog, "search").Text = "zzz";
                    Ui.Click(dialog, "SELECT");
                    Assert.True(dialog.Visible);
                    Ui.Click(dialog, "CLOSE");
                });
                // Closing without a choice leaves the queue as it was.
                Assert.Equal(before, queue);

                Ui.Drive<ImportSongForm>(form, "OpenImportSong", dialog =>
                {
                    // The upper-case search still finds "Bakery Song".
                    Priv.Get<TextBox>(dialog, "search").Text = "BAKERY";
                    Ui.Click(dialog, "SELECT");
                });
                // Imported at Position 1 with status IMPORT SONG, with the rest of the queue
                // unchanged behind it.
                Assert.Equal(new object[] { 1, "Bakery Song", "/music/bakery.wav", "IMPORT SONG" }, new object[] { queue[0].Position, queue[0].Title, queue[0].FileName, queue[0].Status });
                Assert.Equal(before, queue.Skip(1));
                Assert.Equal("Imported first in queue: Bakery Song", Priv.Get<Label>(form, "status").Text);
            }
        }

        [Fact]
        public void ScheduleInfoListsTheRulesByDayAndHourOrNoSchedule()
        {
            using (MainForm form = App.CreateFresh())
            {
                // Day lists mix numbers, names and spaces. An empty day list, a start hour of -1
                // and a blank pattern show as ALL, 00:00 and ALL, and the empty item in "Rock,
                // ,Dance " is dropped.
                Priv.Set(form, "scheduleRules", new List<ScheduleRule>
                {
                    new ScheduleRule { Name = "Weekend", DaysOfWeek = "6, sunday", StartHour = 22, EndHour = 24, CategoryPattern = "Rock, ,Dance " },
                    new ScheduleRule { Name = "Late", DaysOfWeek = "1", StartHour = 18, EndHour = 20, CategoryPattern = "Pop" },
                    new ScheduleRule { Name = "Morning", DaysOfWeek = "monday,3", StartHour = 6, EndHour = 21, CategoryPattern = "Greek" },
                    new ScheduleRule { Name = "Night", DaysOfWeek = "", StartHour = -1, EndHour = 6, CategoryPattern = "" }
                });
                // The rows come out in another order than the rules were set, here ascending by
                // start hour.
                Assert.Equal(new[]
                {
                    "ALL|00:00 - 06:00|ALL|Night",
                    "MONDAY, WEDNESDAY|06:00 - 21:00|Greek|Morning",
                    "MONDAY|18:00 - 20:00|Pop|Late",
                    "SATURDAY, SUNDAY|22:00 - 24:00|Rock, Dance|Weekend"
                }, ScheduleInfoRows(form));

                Priv.Set(form, "scheduleRules", new List<ScheduleRule>());
                Priv.Set(form, "categories", new List<string> { "Pop", "Rock" });
                // With no rules, one row names the known categories.
                Assert.Equal(new[] { "ALL|NO SCHEDULE|Pop, Rock|" }, ScheduleInfoRows(form));
            }
        }

        [Fact]
        public void LibraryViewSearchesFiltersShowsNewEntriesAndSortsByHeader()
        {
            DateTime now = DateTime.Now;
            using (MainForm form = App.CreateFresh())
            {
                // Mia's category has spaces and upper case, Bob's date sits one minute inside 15
                // days back, Mia's is tomorrow, and the SPOTS song matches the search used below.
                Priv.Get<List<Song>>(form, "songs").AddRange(new[]
                {
                    new Song { Artist = "Zed", Title = "Alpha", Category = "Rock", DateAdded = now.AddDays(-3) },
                    new Song { Artist = "Amy", Title = "Bravo", Category = "Pop", DateAdded = now.AddDays(-16) },
                    new Song { Artist = "Mia", Title = "Charlie", Category = " POP ", DateAdded = now.AddDays(1) },
                    new Song { Artist = "Bob", Title = "Delta", Category = "Dance", DateAdded = now.AddDays(-15).AddMinutes(1) },
                    new Song { Artist = "Spot", Title = "Alpha spot", Category = "SPOTS", DateAdded = now }
                });
                Priv.Call(form, "RefreshCategoryFilter");
                DataGridView grid = Priv.Get<DataGridView>(form, "libraryGrid");
                Label title = Priv.Get<Label>(form, "libraryTitle");
                TextBox search = Priv.Get<TextBox>(form, "search");
                ComboBox filter = Priv.Get<ComboBox>(form, "categoryFilter");
                Func<string> shown = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(row => ((Song)row.Tag).Artist));

                // The music view leaves the spot out and lists by artist.
                Assert.Equal("Amy,Bob,Mia,Zed", shown());
                Assert.Equal("MUSIC DATABASE (4 tracks)", title.Text);
                // Search text is trimmed and case is ignored; "Alpha spot" stays hidden as a spot.
                search.Text = " ALPHA ";
                Assert.Equal("Zed", shown());
                search.Text = "";

                filter.SelectedItem = "Pop";
                // " POP " matches the Pop filter.
                Assert.Equal("Amy,Mia", shown());
                filter.SelectedItem = "NEW ENTRY";
                // Zed (3 days) and Bob (15 days less a minute) are new entries; Amy at 16 days and
                // Mia, dated tomorrow, are not.
                Assert.Equal("Bob,Zed", shown());
                Assert.Equal("MUSIC DATABASE - NEW ENTRY (2 / 4 tracks)", title.Text);
                filter.SelectedItem = "ALL";

                // The same header again flips the direction; another header starts ascending.
                Action<string> header = name => Priv.Call(form, "LibraryHeaderMouseClick", grid,
                    new DataGridViewCellMouseEventArgs(grid.Columns[name].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                header("Title");
                // Title ascending: Alpha, Bravo, Charlie, Delta.
                Assert.Equal("Zed,Amy,Mia,Bob", shown());
                header("Title");
                Assert.Equal("Bob,Mia,Amy,Zed", shown());
                header("Artist");
                Assert.Equal("Amy,Bob,Mia,Zed", shown());
            }
        }

        /// <summary>
        /// Opens SCHEDULE INFO through the form, reads every grid row as its cell values joined by
        /// "|" and closes the dialog with OK.
        /// </summary>
        private static List<string> ScheduleInfoRows(MainForm form)
        {
            List<string> rows = null;
            Ui.Drive<ScheduleInfoForm>(form, "OpenScheduleInfo", dialog =>
            {
                rows = Priv.Get<DataGridView>(dialog, "grid").Rows.Cast<DataGridViewRow>()
                    .Select(row => string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value))).ToList();
                Ui.Click(dialog, "OK");
            });
            return rows;
        }

        /// <summary>
        /// Positions run from 1 to n, and the grid's row tags are the queue's tracks in the same
        /// order.
        /// </summary>
        private static void AssertNumbered(IList<PlaylistTrack> queue, DataGridView grid)
        {
            Assert.Equal(Enumerable.Range(1, queue.Count), queue.Select(track => track.Position));
            Assert.Equal(queue, grid.Rows.Cast<DataGridViewRow>().Select(row => row.Tag));
        }

        private static void Select(DataGridView grid, params int[] rows)
        {
            // Clears first so only the given rows end up selected.
            grid.ClearSelection();
            foreach (int row in rows) grid.Rows[row].Selected = true;
        }

        private static void Pump(int milliseconds, Func<bool> done)
        {
            // Pumps messages every 10 ms until the time is up or done returns true, so form timers
            // and fades run while the test waits.
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds && !done())
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
