/*
 * Round-trips a LibraryState through LibraryStore's XML file. One test fills every list and
 * setting, saves to a path one folder below a new one, loads it back with the same store and
 * compares one or more fields of each part. The other loads from a path where no file was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenvaBex.Models;
using FenvaBex.Services;
using Xunit;

namespace FenvaBex.Tests
{
    public class LibraryStoreTests
    {
        [Fact]
        public void SavedStateWithEveryListFilledLoadsBackWhole()
        {
            // Nothing creates "sub" here before Save, so the load below reads only what Save
            // placed there.
            string path = Path.Combine(App.NewFolder(), "sub", "NortaRexLibrary.xml");
            LibraryStore store = new LibraryStore(path);
            // One fixed time serves as both the song's DateAdded and the program schedule's
            // ScheduledAt.
            DateTime added = new DateTime(2026, 12, 1, 10, 30, 0);
            // Every list holds exactly one item, so a part that does not come back loads empty and
            // fails Assert.Single.
            store.Save(new LibraryState
            {
                Songs = new List<Song> { new Song { Id = 3, Artist = "A", Title = "T", Category = "Pop", FileName = "/m/a.wav", Duration = "03:25", DateAdded = added, CueEndMilliseconds = 9000, AudioLevelScanned = true, AudioLevelRms = 0.25 } },
                Carts = new List<CartItem> { new CartItem { Number = 1, Name = "ID", Category = "JINGLES", FileName = "/j/id.wav" } },
                Playlist = new List<PlaylistTrack> { new PlaylistTrack { Position = 1, Title = "Queued", Status = "AUTO REFILL" } },
                History = new List<PlaylistTrack> { new PlaylistTrack { Position = 1, Title = "Played", StartTime = "10:00:00" } },
                ScheduleRules = new List<ScheduleRule> { new ScheduleRule { Name = "Night", CategoryPattern = "Rock,Pop", DaysOfWeek = "0,6", StartHour = 22, EndHour = 6 } },
                Spots = new List<SpotItem> { new SpotItem { Id = 2, Client = "SPOT", Title = "Shop", FileName = "/s/shop.wav", Active = true } },
                SpotSchedules = new List<SpotScheduleItem> { new SpotScheduleItem { Id = 5, SpotId = 2, SpotTitle = "Shop", FileName = "/s/shop.wav", Time = "09:05", DaysOfWeek = "1,2", PlayOrder = "FIRST", Active = true } },
                ProgramLists = new List<ProgramListItem> { new ProgramListItem { Id = 4, Name = "Morning", Tracks = new List<ProgramTrackItem> { new ProgramTrackItem { Position = 1, Title = "Opener" } } } },
                ProgramSchedules = new List<ProgramScheduleItem> { new ProgramScheduleItem { Id = 6, ProgramListId = 4, ScheduledAt = added, Active = true } },
                Categories = new List<string> { "Pop", "SPOTS" },
                BroadcastSettings = new BroadcastSettings { StreamUrl = "http://127.0.0.1/live", EndTime = "21:00", Days = new List<DayOfWeek> { DayOfWeek.Friday }, ScheduleSlots = new List<BroadcastScheduleSlot> { new BroadcastScheduleSlot { Day = "FRIDAY", StartTime = "20:00", EndTime = "21:00", Active = true } } },
                AutoDjSettings = AutoDjSettings.Default(),
                MonitorSettings = MonitorSettings.Default(),
                StartupMode = "MANUAL",
                CommercialSpotMode = "EXACT_TIME",
                MixTimeSeconds = 1.5
            });

            LibraryState loaded = store.Load();

            Song song = Assert.Single(loaded.Songs);
            // Object arrays are compared element by element, so one assertion covers the int,
            // text, date, cue, flag and double fields.
            Assert.Equal(new object[] { 3, "A", "03:25", added, 9000, true, 0.25 }, new object[] { song.Id, song.Artist, song.Duration, song.DateAdded, song.CueEndMilliseconds, song.AudioLevelScanned, song.AudioLevelRms });
            Assert.Equal("/j/id.wav", Assert.Single(loaded.Carts).FileName);
            Assert.Equal("Queued", Assert.Single(loaded.Playlist).Title);
            Assert.Equal("Played", Assert.Single(loaded.History).Title);
            // The rule runs from 22 to 6, across midnight; its start hour is what is checked.
            Assert.Equal(22, Assert.Single(loaded.ScheduleRules).StartHour);
            Assert.Equal("Shop", Assert.Single(loaded.Spots).Title);
            SpotScheduleItem schedule = Assert.Single(loaded.SpotSchedules);
            Assert.Equal(new object[] { 5, 2, "09:05", "1,2", "FIRST", true }, new object[] { schedule.Id, schedule.SpotId, schedule.Time, schedule.DaysOfWeek, schedule.PlayOrder, schedule.Active });
            Assert.Equal("Opener", Assert.Single(Assert.Single(loaded.ProgramLists).Tracks).Title);
            Assert.Equal(4, Assert.Single(loaded.ProgramSchedules).ProgramListId);
            Assert.Equal(new[] { "Pop", "SPOTS" }, loaded.Categories);
            // An enum list and a nested list of slots both survive.
            Assert.Equal(DayOfWeek.Friday, Assert.Single(loaded.BroadcastSettings.Days));
            Assert.Equal("21:00", Assert.Single(loaded.BroadcastSettings.ScheduleSlots).EndTime);
            Assert.Equal("SAFE_AUTO", loaded.AutoDjSettings.AutoCueMode);
            Assert.Equal("Windows Default", loaded.MonitorSettings.MonitorDeviceName);
            Assert.Equal(new object[] { "MANUAL", "EXACT_TIME", 1.5 }, new object[] { loaded.StartupMode, loaded.CommercialSpotMode, loaded.MixTimeSeconds });
            // Save leaves no file named path + ".tmp" behind.
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void MissingFileLoadsAsEmptyState()
        {
            // A path where no file was written loads without throwing.
            LibraryState state = new LibraryStore(Path.Combine(App.NewFolder(), "none.xml")).Load();

            // The lists may come back null or empty; either passes through ??.
            Assert.Empty(state.Songs ?? new List<Song>());
            Assert.Empty(state.Playlist ?? new List<PlaylistTrack>());
        }
    }
}
