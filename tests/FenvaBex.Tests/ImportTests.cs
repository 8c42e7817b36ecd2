/*
 * Tests MainForm's folder import, whole-category removal, relink matching and cleanup of missing
 * files, on generated WAV files in fresh folders. Private fields and methods are reached through
 * Priv. Because CleanMissingSongs asks in a modal box, AnswerNextDialog arms a timer before the
 * call that answers that box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;
using FenvaBex.Services;
using Xunit;

namespace FenvaBex.Tests
{
    public class ImportTests
    {
        [Fact]
        public void AddFolderTakesNewAudioFilesByTagOrNameAndQueuesThemAsNewEntries()
        {
            string folder = App.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // The tagged file sits in a subfolder, so the import must search subfolders too.
            string tagged = Wav.Write(Path.Combine(folder, "sub", "track01.wav"), 0, 2.5, 0);
            using (TagLib.File file = TagLib.File.Create(tagged))
            {
                file.Tag.Performers = new[] { "Tag Artist" };
                file.Tag.Title = "Tag Title";
                file.Save();
            }
            Wav.Write(Path.Combine(folder, "Name Artist - Name Title.wav"), 0, 1, 0);
            // The upper-case extension is still taken. With no " - " in the name, the title is the
            // name and the artist stays empty.
            Wav.Write(Path.Combine(folder, "plain.WAV"), 0, 1, 0);
            // The text in a .mp3 file cannot be read as tags or length, so the name supplies
            // artist and title, and the duration is 00:00.
            File.WriteAllText(Path.Combine(folder, "Broken Artist - Broken.mp3"), "no audio here");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not audio");
            Wav.Write(Path.Combine(folder, "known.wav"), 0, 1, 0);

            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                // Id 5 makes the new Ids start at 6. The path differs from known.wav only by
                // "sub/..", letter case and a trailing space.
                songs.Add(new Song { Id = 5, Artist = "K", Title = "Known", Category = "Pop", FileName = Path.Combine(folder, "sub", "..", "KNOWN.wav ") });

                // The status check below shows that this call runs with auto cue OFF.
                Priv.Call(form, "ImportFiles", folder, "Rock", false);

                // Ids follow the path order; the known file (another spelling of its path) and
                // the text file are left out; unreadable tags fall back to the name.
                Assert.Equal(new[]
                {
                    "6|Broken Artist|Broken|00:00|Rock",
                    "7|Name Artist|Name Title|00:01|Rock",
                    "8||plain|00:01|Rock",
                    "9|Tag Artist|Tag Title|00:02|Rock"
                }, songs.Skip(1).Select(s => s.Id + "|" + s.Artist + "|" + s.Title + "|" + s.Duration + "|" + s.Category));
                // DateAdded is set to now, which is why the new songs count as new entries.
                Assert.All(songs.Skip(1), s => Assert.True((DateTime.Now - s.DateAdded).TotalMinutes < 1));
                Assert.Equal("Added 4 tracks to Rock | Auto cue: OFF - full songs", Priv.Get<Label>(form, "status").Text);
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                // The four imported songs head the queue in Id order.
                Assert.Equal(songs.Skip(1).Select(s => s.FileName), queue.Take(4).Select(t => t.FileName));
                Assert.All(queue.Take(4), t => Assert.Equal("NEW ENTRY PRIORITY", t.Status));

                // All files are now known, so a second import adds nothing.
                Priv.Call(form, "ImportFiles", folder, "Rock", false);
                Assert.Equal(5, songs.Count);
                Assert.StartsWith("Added 0 tracks to Rock", Priv.Get<Label>(form, "status").Text);

                // With SPOTS the same folder comes in as spots, the known file too.
                Priv.Call(form, "ImportSpotFolder", folder);
                // Five spots: the broken .mp3, the name file, plain.WAV, the tagged track and
                // known.wav. Only the .txt file stays out.
                Assert.Equal(5, Priv.Get<List<SpotItem>>(form, "spots").Count);
                Assert.Equal("Added 5 spots", Priv.Get<Label>(form, "status").Text);
            }
        }

        [Fact]
        public void RemoveWholeFolderTakesTheSelectedSongsCategoryOutOfLibraryAndQueue()
        {
            string folder = App.NewFolder();
            string rock = Wav.Write(Path.Combine(folder, "Rock One.wav"), 0, 0.1, 0);
            string pop = Wav.Write(Path.Combine(App.NewFolder(), "Pop One.wav"), 0, 0.1, 0);
            using (MainForm form = App.CreateFresh())
            {
                Priv.Call(form, "ImportFiles", folder, "Rock", false);
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                songs.Add(new Song { Id = 9, Artist = "P", Title = "Pop One", Category = "Pop", FileName = pop, DateAdded = DateTime.Now });
                // Both the imported Rock song and the Pop song are queued as new entries before
                // the removal.
                Priv.Call(form, "QueueNewEntriesFirst", songs.Skip(1).ToList());
                DataGridView grid = Priv.Get<DataGridView>(form, "libraryGrid");
                Priv.Call(form, "RefreshLibrary");
                grid.Rows.Cast<DataGridViewRow>().First(row => ((Song)row.Tag).Category == "Rock").Selected = true;

                // Acts on the category of the selected row, Rock, and removes those songs from the
                // library and the queue only. The file itself stays on disk.
                Priv.Call(form, "RemoveSelectedCategory");

                Assert.Equal("Pop", Assert.Single(songs).Category);
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                Assert.DoesNotContain(queue, t => t.FileName == rock);
                Assert.Contains(queue, t => t.FileName == pop);
                Assert.True(File.Exists(rock));
                Assert.Equal("Removed 1 tracks from Rock", Priv.Get<Label>(form, "status").Text);
            }
        }

        [Fact]
        public void RelinkTakesTheStrongestKeyThatHasExactlyOneUnusedFile()
        {
            string folder = App.NewFolder();
            string beta = Wav.Write(Path.Combine(folder, "Beta - Two.wav"), 0, 0.1, 0);
            Wav.Write(Path.Combine(folder, "Gamma - Two.wav"), 0, 0.1, 0);
            using (MainForm form = App.CreateFresh())
            {
                // An object array lets the count that BuildRelinkIndex writes into its second,
                // by-reference argument be read back; here two files were indexed.
                object[] build = { folder, 0 };
                Dictionary<string, List<string>> index = (Dictionary<string, List<string>>)Priv.Call(form, "BuildRelinkIndex", build);
                Assert.Equal(2, build[1]);
                HashSet<string> none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Func<string, string, HashSet<string>, string> match = (artist, oldFile, used) =>
                    Path.GetFileName((string)Priv.Call(form, "FindRelinkMatch", new Song { Artist = artist, Title = "Two", FileName = oldFile }, index, used));

                // Artist and title come before the file name, and the file name before the title.
                Assert.Equal("Beta - Two.wav", match("Beta", "/gone/Gamma - Two.mp3", none));
                Assert.Equal("Gamma - Two.wav", match("Delta", "/gone/Gamma - Two.mp3", none));
                // Two files share the title alone: no guess, until one of them is used.
                Assert.Null(match("Delta", "/gone/other.mp3", none));
                // Once Beta - Two.wav is marked as used, Gamma is the only file left for the title
                // alone, so it is chosen.
                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { MusicImportService.NormalizePath(beta) };
                Assert.Equal("Gamma - Two.wav", match("Delta", "/gone/other.mp3", used));
            }
        }

        [Fact]
        public void CleanMissingRemovesGoneMusicSpotsTheirSchedulesAndQueueEntries()
        {
            string folder = App.NewFolder();
            string present = Wav.Write(Path.Combine(folder, "present.wav"), 0, 0.1, 0);
            string gone = Path.Combine(folder, "gone.wav");
            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                songs.Add(new Song { Id = 1, Artist = "A", Title = "Here", Category = "Pop", FileName = present });
                songs.Add(new Song { Id = 2, Artist = "B", Title = "Gone", Category = "Pop", FileName = gone });
                songs.Add(new Song { Id = 3, Artist = "C", Title = "Spot song", Category = "SPOTS", FileName = gone });
                List<SpotItem> spots = Priv.Get<List<SpotItem>>(form, "spots");
                spots.Add(new SpotItem { Id = 1, Title = "Here", FileName = present, Active = true });
                spots.Add(new SpotItem { Id = 2, Title = "Gone", FileName = gone, Active = true });
                List<SpotScheduleItem> schedules = Priv.Get<List<SpotScheduleItem>>(form, "spotSchedules");
                schedules.Add(new SpotScheduleItem { Id = 1, SpotId = 1, FileName = present, Time = "10:00" });
                schedules.Add(new SpotScheduleItem { Id = 2, SpotId = 2, FileName = gone, Time = "11:00" });
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                queue.Add(new PlaylistTrack { Artist = "B", Title = "Gone", Category = "Pop", FileName = gone, Status = "MANUAL" });

                // Armed before the call, because CleanMissingSongs waits in a modal box until it
                // is answered.
                AnswerNextDialog(DialogResult.Yes);
                Priv.Call(form, "CleanMissingSongs", null, EventArgs.Empty);

                // Song 3 points at the missing file but is in SPOTS, so only the missing music
                // song is removed from the songs list.
                Assert.Equal(new[] { 1, 3 }, songs.Select(s => s.Id));
                Assert.Equal(1, Assert.Single(spots).Id);
                // The schedule of the removed spot goes with it.
                Assert.Equal(1, Assert.Single(schedules).SpotId);
                Assert.DoesNotContain(queue, t => t.FileName == gone);
                Assert.Equal("Cleaned songs 1 | spots 1 | schedules 1 | queue 1", Priv.Get<Label>(form, "status").Text);
            }
        }

        /// <summary>
        /// Closes the next modal dialog (a MessageBox) with the answer, as a click on that button.
        /// </summary>
        private static void AnswerNextDialog(DialogResult answer)
        {
            // A WinForms timer ticks inside the modal box's message loop on the UI thread and
            // checks every 50 ms.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                // Keeps polling until a modal form is open.
                if (dialog == null) return;
                // The timer is disposed first, so only one dialog is answered.
                timer.Dispose();
                // Setting DialogResult on a modal form closes it with that answer.
                dialog.DialogResult = answer;
            };
            timer.Start();
        }
    }
}
