/*
 * Saves a library to App.LibraryPath before the first two tests open a form on it, then drives
 * MainForm's timed steps with chosen times instead of waiting for the clock. CheckProgramSchedules
 * and CheckScheduleCycle are called directly, and the queue, the status label and the file saved
 * back are read afterwards. TryResolveHistoryTime is called on the type with an argument array
 * whose last slot receives the out time. The last test adds songs whose files do not exist and
 * follows them through RefillQueue and NextMix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;
using FenvaBex.Services;
using Xunit;

namespace FenvaBex.Tests
{
    /// <summary>
    /// A library file read at start, and the timer's program and category-hour steps run on it.
    /// </summary>
    public class LibraryRulesTests
    {
        [Fact]
        public void ADueProgramScheduleQueuesItsListFirstOnce()
        {
            // The due time is fixed, so every check below passes a time relative to it.
            DateTime at = new DateTime(2030, 1, 7, 10, 0, 0);
            new LibraryStore(App.LibraryPath).Save(new LibraryState
            {
                Songs = new List<Song> { new Song { Id = 1, Artist = "A", Title = "Opener", Category = "Pop", FileName = "/nowhere/opener.wav", Duration = "02:50", CueStartMilliseconds = 1500 } },
                ProgramLists = new List<ProgramListItem>
                {
                    new ProgramListItem
                    {
                        // Id 4 is what the schedule's ProgramListId points at; the tracks are
                        // saved out of Position order, and the third has only a blank file name.
                        Id = 4,
                        Name = "Morning",
                        Tracks = new List<ProgramTrackItem>
                        {
                            new ProgramTrackItem { Position = 2, Title = "Second", FileName = "/nowhere/second.wav", Duration = "04:00" },
                            new ProgramTrackItem { Position = 1, Title = "Opener", FileName = "/nowhere/opener.wav", Duration = "09:00" },
                            new ProgramTrackItem { Position = 3, Title = "No file", FileName = " " }
                        }
                    }
                },
                ProgramSchedules = new List<ProgramScheduleItem> { new ProgramScheduleItem { Id = 6, ProgramListId = 4, ScheduledAt = at, Active = true } }
            });

            using (MainForm form = App.Open())
            {
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                Priv.Call(form, "CheckProgramSchedules", at.AddSeconds(-31));
                Assert.DoesNotContain(queue, t => t.Status == "PROGRAM Morning");

                // Two calls after the due time, at 90 s and then 30 s; the count asserted below
                // allows only one of them to queue the list.
                Priv.Call(form, "CheckProgramSchedules", at.AddSeconds(90));
                Priv.Call(form, "CheckProgramSchedules", at.AddSeconds(30));

                // In list order, with the library song's cue and length; the item without a file is left out.
                Assert.Equal(new[] { "1|Opener|1500|02:50", "2|Second|0|04:00" },
                    queue.Take(2).Select(t => t.Position + "|" + t.Title + "|" + t.CueStartMilliseconds + "|" + t.Duration));
                // Two of the three tracks, so the list went in exactly once.
                Assert.Equal(2, queue.Count(t => t.Status == "PROGRAM Morning"));
                Assert.Equal("CLOCK: queued program Morning", Priv.Get<Label>(form, "status").Text);
                // A new store on the same path reads the file, so the schedule was saved back as
                // inactive.
                Assert.False(new LibraryStore(App.LibraryPath).Load().ProgramSchedules.Single().Active);
            }
        }

        [Fact]
        public void TheDemoKeepsAHundredSongsAndTheHourRulesPickAndRefillTheQueue()
        {
            DateTime start = DateTime.Now;
            // Wraps past midnight: a start at 23 gives an end hour of 1.
            int endHour = (start.Hour + 2) % 24;
            // 105 songs: ids that are even or above 100 are Rock, and the other 50 are Pop.
            List<Song> songs = Enumerable.Range(1, 105).Select(id => new Song
            {
                Id = id,
                Artist = "Artist " + id,
                Title = "Song " + id,
                Category = id % 2 == 0 || id > 100 ? "Rock" : "Pop",
                FileName = "/nowhere/" + id + ".wav"
            }).ToList();
            // A SPOTS song in the middle of the list; the next one spells its category with spaces
            // and lower case.
            songs.Insert(10, new Song { Id = 201, Title = "Spot", Category = "SPOTS", FileName = "/nowhere/spot1.wav" });
            songs.Add(new Song { Id = 202, Title = "Spot", Category = " spots ", FileName = "/nowhere/spot2.wav" });
            // The Pop rule's day is written as a number and the Rock rule's days as DayOfWeek
            // names, so both forms are read back.
            new LibraryStore(App.LibraryPath).Save(new LibraryState
            {
                Songs = songs,
                History = new List<PlaylistTrack> { new PlaylistTrack { Artist = "Artist 2", Title = "Song 2", Category = "Rock", StartTime = start.AddMinutes(-10).ToString("HH:mm:ss") } },
                // Two hours from now: a Pop rule for yesterday, then a Rock rule for today and tomorrow.
                ScheduleRules = new List<ScheduleRule>
                {
                    new ScheduleRule { DaysOfWeek = ((int)start.AddDays(-1).DayOfWeek).ToString(), StartHour = start.Hour, EndHour = endHour, CategoryPattern = "Pop" },
                    new ScheduleRule { DaysOfWeek = start.DayOfWeek + "," + start.AddDays(1).DayOfWeek, StartHour = start.Hour, EndHour = endHour, CategoryPattern = "Rock" }
                }
            });

            using (MainForm form = App.Open())
            {
                // Music past the first hundred (101 to 105) is dropped while both spots stay,
                // listed after the music though 201 was saved at index 10, and ' spots ' counts as
                // a spot.
                Assert.Equal(Enumerable.Range(1, 100).Concat(new[] { 201, 202 }), Priv.Get<List<Song>>(form, "songs").Select(s => s.Id));
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                // Opening the form already fills the queue to 28 from today's Rock rule;
                // yesterday's Pop rule plays no part.
                Assert.Equal(28, queue.Count);
                Assert.All(queue, t => Assert.Equal("Rock|AUTO REFILL", t.Category + "|" + t.Status));
                // Played ten minutes ago, so held back by the song separation.
                Assert.DoesNotContain(queue, t => t.Title == "Song 2");

                PlaylistTrack manual = new PlaylistTrack { Title = "Kept", Status = "MANUAL" };
                queue.Insert(0, manual);
                List<PlaylistTrack> before = queue.ToList();
                // Same hour as at opening: the cycle leaves the queue, manual head included, as it
                // was.
                Priv.Call(form, "CheckScheduleCycle", DateTime.Now);
                Assert.Equal(before, queue);

                // Two hours on, the hour has changed: the manual track keeps the head, every auto
                // track is replaced by a new track object (Intersect compares references) and the
                // total is back to 28, all Rock.
                Priv.Call(form, "CheckScheduleCycle", DateTime.Now.AddHours(2));
                Assert.Same(manual, queue[0]);
                Assert.Equal(28, queue.Count);
                Assert.Empty(queue.Intersect(before.Skip(1)));
                Assert.All(queue.Skip(1), t => Assert.Equal("Rock", t.Category));
                Assert.Equal("Category hour schedule updated", Priv.Get<Label>(form, "status").Text);
            }
        }

        [Fact]
        public void HistoryTimesFallOnTodayUnlessMoreThanFiveMinutesAhead()
        {
            DateTime now = new DateTime(2030, 1, 7, 0, 10, 0);
            Func<string, object[]> resolve = time =>
            {
                // Slot 2 receives the out value, and resolve returns it beside the bool result.
                object[] args = { time, now, null };
                return new[] { Priv.Call(typeof(MainForm), "TryResolveHistoryTime", args), args[2] };
            };

            // 23:50 today would be 23 h 40 min ahead, so it falls on the day before: 20 minutes
            // ago.
            Assert.Equal(new object[] { true, now.AddMinutes(-20) }, resolve("23:50"));
            // Exactly 5 minutes ahead still counts as today.
            Assert.Equal(new object[] { true, now.AddMinutes(5) }, resolve("00:15"));
            // Six minutes ahead, given with seconds, moves to the day before.
            Assert.Equal(new object[] { true, now.AddMinutes(6).AddDays(-1) }, resolve("00:16:00"));
            Assert.False((bool)resolve("played")[0]);
        }

        [Fact]
        public void NextMixSkipsMissingFilesAndAutoDjNeverOffersThemAgain()
        {
            using (MainForm form = App.CreateFresh())
            {
                List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                for (int id = 1; id <= 3; id++)
                {
                    songs.Add(new Song { Id = id, Artist = "Gone", Title = "Song " + id, Category = "Pop", FileName = "/nowhere/gone" + id + ".wav" });
                }
                // RefillQueue queues all three even though none of their files exist.
                Priv.Call(form, "RefillQueue");
                BindingList<PlaylistTrack> queue = Priv.Get<BindingList<PlaylistTrack>>(form, "queue");
                Assert.Equal(3, queue.Count);

                // NextMix tries each head in turn; with every file missing it empties the queue
                // and reports it.
                Priv.Call(form, "NextMix", null, EventArgs.Empty);

                Assert.Empty(queue);
                Assert.Equal("Queue is empty", Priv.Get<Label>(form, "status").Text);
                // The songs that failed are no longer offered, so a refill adds nothing.
                Priv.Call(form, "RefillQueue");
                Assert.Empty(queue);
            }
        }
    }
}
