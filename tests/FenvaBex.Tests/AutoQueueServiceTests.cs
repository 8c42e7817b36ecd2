/*
 * Tests AutoQueueService schedule selection, pattern cycling across refills, new-entry priority,
 * song separation with its fallbacks, and duplicate detection. A fixed Saturday base time makes
 * the results independent of the real clock. Rules, the play history and the queue are built in
 * memory, and every song path points into a folder that does not exist, so Refill queues tracks
 * without the files being present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenvaBex.Models;
using FenvaBex.Services;
using Xunit;

namespace FenvaBex.Tests
{
    public class AutoQueueServiceTests
    {
        /// <summary>
        /// Midnight of a fixed Saturday, so hour offsets land on known weekdays; Now is 10:00 on
        /// that day.
        /// </summary>
        private static readonly DateTime Saturday = new DateTime(2030, 1, 5);
        private static readonly DateTime Now = Saturday.AddHours(10);

        [Fact]
        public void RulesPickThePatternByHourAcrossMidnightAndByDayNameOrNumber()
        {
            List<ScheduleRule> rules = new List<ScheduleRule>
            {
                new ScheduleRule { DaysOfWeek = "saturday, 0", StartHour = 22, EndHour = 6, CategoryPattern = "Dance" },
                new ScheduleRule { DaysOfWeek = "", StartHour = 22, EndHour = 6, CategoryPattern = "Ballads" },
                new ScheduleRule { StartHour = 8, EndHour = 8, CategoryPattern = "Greek" },
                new ScheduleRule { DaysOfWeek = "MONDAY,6", StartHour = 6, EndHour = 12, CategoryPattern = " Rock ,Pop " },
                new ScheduleRule { StartHour = 12, EndHour = 13, CategoryPattern = "," }
            };
            AutoQueueService service = new AutoQueueService();
            // Converts hour offsets from Saturday midnight into a pattern. For example, -2 is
            // Friday 22:00, 29 is Sunday 05:00 and 53 is Monday 05:00.
            Func<double, string> at = hours => service.GetPatternSignature(rules, Saturday.AddHours(hours));
            // When no rule matches the time, the signature is every music-only category joined
            // with commas.
            string all = string.Join(",", RadioCategories.MusicOnly);

            // Saturday 23:00 by name and Sunday 05:00 by number; Friday 22:00 and Monday 05:00 take the every-day night.
            Assert.Equal(new[] { "Dance", "Dance", "Ballads", "Ballads" }, new[] { at(23), at(29), at(-2), at(53) });
            // Saturday 08:00 (8..8 never matches) and Monday 06:00; a pattern with no entries is Pop.
            Assert.Equal(new[] { "Rock,Pop", "Rock,Pop", "Pop" }, new[] { at(8), at(54), at(12.5) });
            // Sunday 06:00 is past the night and not a day of the morning rule; 13:00 has no rule.
            Assert.Equal(new[] { all, all }, new[] { at(30), at(13) });
        }

        [Fact]
        public void RefillCyclesThePatternAndTheNextRefillResumesIt()
        {
            // Songs 1 to 4 are Rock and songs 5 to 8 are Pop, so each category has enough songs
            // for the pattern.
            List<Song> songs = Enumerable.Range(1, 8).Select(id => Music(id, id <= 4 ? "Rock" : "Pop")).ToList();
            List<PlaylistTrack> queue = new List<PlaylistTrack>();
            AutoQueueService service = new AutoQueueService();

            service.Refill(queue, songs, Rules("Rock,Pop,Pop"), 4, Now);
            // The first refill gives Rock,Pop,Pop,Rock. The second refill goes on with
            // Pop,Pop,Rock, so the service remembers its place in the pattern between calls
            // instead of starting again at Rock.
            service.Refill(queue, songs, Rules("Rock,Pop,Pop"), 7, Now);

            Assert.Equal("Rock,Pop,Pop,Rock,Pop,Pop,Rock", string.Join(",", queue.Select(t => t.Category)));
            // Positions run from 1 to 7 across both refills.
            Assert.Equal(Enumerable.Range(1, 7), queue.Select(t => t.Position));
        }

        [Fact]
        public void SongsAddedInTheLastFifteenDaysComeFirst()
        {
            List<Song> songs = new List<Song> { Music(1, "Pop"), Music(2, "Pop"), Music(3, "Pop"), Music(4, "Pop"), Music(5, "Pop") };
            songs[1].DateAdded = Now.AddDays(1);
            songs[2].DateAdded = Now.AddDays(-15.01);
            songs[3].DateAdded = Now.AddDays(-15);
            // A song added in the future or 15.01 days ago is not new, while exactly 15 days or 3
            // days ago is. The 15-day limit is therefore inclusive.
            songs[4].DateAdded = Now.AddDays(-3);
            List<PlaylistTrack> queue = new List<PlaylistTrack>();

            new AutoQueueService().Refill(queue, songs, Rules("Pop"), 5, Now);

            Assert.Equal(new[] { "Song 4|NEW ENTRY PRIORITY", "Song 5|NEW ENTRY PRIORITY" }, queue.Take(2).Select(t => t.Title + "|" + t.Status));
            Assert.All(queue.Skip(2), t => Assert.Equal("AUTO REFILL", t.Status));
            // Only five tracks are queued: the new songs come first in library order and are not
            // repeated later among the AUTO REFILL tracks.
            Assert.Equal(5, queue.Count);
        }

        [Fact]
        public void RecentSongsWaitForOthersThenTheCategoryThenAnyMusicButNeverASpot()
        {
            AutoQueueService service = new AutoQueueService();
            service.ApplySettings(new AutoDjSettings { SongSeparationMinutes = 120 });
            // Song 1 by artist/title 119 minutes ago, the untitled song by its file, song 2 just past the separation.
            service.RememberPlayed(new PlaylistTrack { Artist = "ARTIST 1!", Title = "song  1", FileName = "/nowhere/other.wav" }, Now.AddMinutes(-119));
            service.RememberPlayed(new PlaylistTrack { FileName = "/NOWHERE/untitled.wav" }, Now.AddMinutes(-30));
            // Song 2 at exactly 120 minutes counts as past the separation.
            service.RememberPlayed(new PlaylistTrack { Artist = "Artist 2", Title = "Song 2" }, Now.AddMinutes(-120));
            List<Song> songs = new List<Song>
            {
                Music(9, "SPOTS"),
                Music(1, "Rock"),
                new Song { Category = "Rock", FileName = "/nowhere/untitled.wav" },
                Music(2, "Rock"),
                Music(3, "Pop")
            };
            List<PlaylistTrack> queue = new List<PlaylistTrack>();

            // The first refill takes song 2. Rock songs 1 and untitled are too recent, the SPOTS
            // song is never chosen, and Pop is not in the pattern.
            service.Refill(queue, songs, Rules("Rock"), 1, Now);
            Assert.Equal("/nowhere/2.wav", Assert.Single(queue).FileName);

            service.Refill(queue, songs, Rules("Rock"), 6, Now);
            // Only four tracks arrive although six were asked for. Once fresh Rock songs run out,
            // the recent Rock songs follow in library order, then song 3 from any music category.
            // The spot is never queued, and no song is repeated.
            Assert.Equal(new[] { "/nowhere/2.wav", "/nowhere/untitled.wav", "/nowhere/1.wav", "/nowhere/3.wav" }, queue.Select(t => t.FileName));
        }

        [Fact]
        public void AFileOrArtistAndTitleIsNeverQueuedTwice()
        {
            List<PlaylistTrack> queue = new List<PlaylistTrack> { new PlaylistTrack { Artist = "The Band!", Title = "Song", FileName = "/nowhere/x.wav" } };
            List<Song> songs = new List<Song>
            {
                new Song { Artist = "Other", Title = "Other", Category = "Rock", FileName = "/NOWHERE/./X.wav" },
                new Song { Artist = " the  band", Title = "SONG", Category = "Rock", FileName = "/nowhere/x2.wav" },
                new Song { Artist = "Y", Title = "One", Category = "Rock", FileName = "/nowhere/y.wav" },
                new Song { Artist = "Y", Title = "Two", Category = "Rock", FileName = "/nowhere/y.wav " },
                new Song { Artist = "Z", Title = "Same", Category = "Rock", FileName = "/nowhere/z1.wav" },
                new Song { Artist = "z", Title = "same.", Category = "Rock", FileName = "/nowhere/z2.wav" }
            };

            // The queued Band song blocks both X.wav, which is the same file once its path is
            // normalized, and " the  band"/SONG, which matches after case and spacing are
            // normalized.
            new AutoQueueService().Refill(queue, songs, Rules("Rock"), 10, Now);

            // The two y.wav entries differ only by a trailing space and count as one file, and
            // "z"/"same." matches "Z"/"Same". Ten tracks are asked for, but only three are added.
            Assert.Equal(new[] { "THE BAND!", "Y", "Z" }, queue.Select(t => t.Artist.ToUpperInvariant()));
        }

        private static List<ScheduleRule> Rules(string pattern)
        {
            // A 0 to 24 rule with no days set applies at every hour of every day, so the pattern
            // alone decides.
            return new List<ScheduleRule> { new ScheduleRule { StartHour = 0, EndHour = 24, CategoryPattern = pattern } };
        }

        private static Song Music(int id, string category)
        {
            return new Song { Id = id, Artist = "Artist " + id, Title = "Song " + id, Category = category, FileName = "/nowhere/" + id + ".wav" };
        }
    }
}
