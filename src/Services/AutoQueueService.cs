/*
 * Fills a playlist queue up to a target length by walking a category pattern. The pattern comes
 * from the first schedule rule whose day list and hour window match the given time. Each slot
 * tries looser pickers in turn: same category without recent plays, same category with them, any
 * category without recent plays, then anything not already queued. Spot categories are excluded at
 * every level, and duplicates are blocked by normalized file path and by a normalized artist|title
 * key. Recency is known only through RememberPlayed, and the pattern and song cursors persist
 * across calls, so successive refills continue the rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenvaBex.Models;

namespace FenvaBex.Services
{
    public sealed class AutoQueueService
    {
        /// <summary>
        /// Songs added within this many days (inclusive, and not dated in the future) count as new
        /// entries and are picked ahead of other candidates.
        /// </summary>
        private const int NewEntryPriorityDays = 15;

        /// <summary>
        /// Maps a normalized artist|title key, or the normalized file path when both are blank, to
        /// the last time RememberPlayed recorded it. Keys compare case-insensitively and entries
        /// are only overwritten, never removed.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentAutoPlays;
        private readonly Random random;
        private AutoDjSettings settings;
        /// <summary>
        /// Position in the category pattern; it keeps growing across Refill calls, so the next
        /// refill resumes the rotation where the last one stopped.
        /// </summary>
        private int sequenceIndex;
        /// <summary>
        /// Cursor shared by every PickByPriority call and taken modulo the candidate count, so one
        /// counter rotates through candidate lists of any size.
        /// </summary>
        private int songIndex;

        public AutoQueueService()
        {
            recentAutoPlays = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Mixing the tick count with a fresh GUID hash makes two instances created in the same
            // tick unlikely to share a seed.
            random = new Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
            settings = AutoDjSettings.Default();
        }

        public void ApplySettings(AutoDjSettings autoDjSettings)
        {
            // A null argument restores defaults instead of leaving settings null, which IsRecent
            // would dereference.
            settings = autoDjSettings ?? AutoDjSettings.Default();
        }

        public void RandomizeSongStart(int songCount)
        {
            // Math.Max keeps the exclusive upper bound at least 1, so a zero or negative count
            // yields 0 rather than an exception.
            songIndex = random.Next(0, Math.Max(1, songCount));
        }

        /// <summary>
        /// Appends to the given queue in place; existing entries are kept and only used to block
        /// duplicates. Nothing happens when songs is null or empty.
        /// </summary>
        public void Refill(
            IList<PlaylistTrack> queue,
            IList<Song> songs,
            IList<ScheduleRule> rules,
            int targetCount,
            DateTime now)
        {
            if (songs == null || songs.Count == 0)
            {
                return;
            }

            ScheduleRule rule = FindRule(rules, now);
            string[] pattern = GetPattern(rule);
            // Only non-empty title keys are tracked, because blank artist and title collapse to an
            // empty key that would otherwise block every untitled song.
            HashSet<string> queuedFiles = new HashSet<string>(
                queue.Select(track => NormalizeFile(track.FileName)),
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> queuedTitles = new HashSet<string>(
                queue.Select(track => TrackTitleKey(track.Artist, track.Title)).Where(key => key.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            int attempts = 0;
            // Each pass either adds one song or stops the loop; the attempt cap is an outer bound,
            // e.g. target 10 with 50 songs allows 1000 passes.
            while (queue.Count < targetCount && attempts < targetCount * Math.Max(1, songs.Count) * 2)
            {
                attempts++;
                // The pattern slot is consumed even when a fallback picker supplies a song from
                // another category.
                string category = pattern[sequenceIndex % pattern.Length];
                sequenceIndex++;

                // Passing true rejects songs inside the separation window; the retry passes false
                // to keep the category at the cost of a recent repeat.
                Song song = PickSong(songs, category, queuedFiles, queuedTitles, now, true);
                if (song == null)
                {
                    song = PickSong(songs, category, queuedFiles, queuedTitles, now, false);
                }
                if (song == null)
                {
                    song = PickAnySong(songs, queuedFiles, queuedTitles, now);
                }
                if (song == null)
                {
                    song = PickFallbackSong(songs, queuedFiles, queuedTitles, now);
                }
                if (song == null)
                {
                    // Every non-spot song is already queued by file or title, so nothing can be
                    // added without a duplicate.
                    break;
                }

                // Every track added in one call gets the same StartTime stamp, and the status
                // label reflects whether the song counts as a new entry.
                queue.Add(new PlaylistTrack
                {
                    Position = queue.Count + 1,
                    StartTime = now.ToString("HH:mm:ss"),
                    Artist = song.Artist,
                    Title = song.Title,
                    Category = song.Category,
                    Duration = song.Duration,
                    Player = "AUTO",
                    Status = IsNewEntry(song, now) ? "NEW ENTRY PRIORITY" : "AUTO REFILL",
                    FileName = song.FileName
                });
                // Recording the keys at once stops later passes in this call from choosing the
                // same file or title.
                queuedFiles.Add(NormalizeFile(song.FileName));
                string key = TrackTitleKey(song.Artist, song.Title);
                if (key.Length > 0)
                {
                    queuedTitles.Add(key);
                }
            }
        }

        /// <summary>
        /// Returns the comma-joined, trimmed pattern active at the given time, letting a caller
        /// compare it with an earlier signature to see a schedule change.
        /// </summary>
        public string GetPatternSignature(IList<ScheduleRule> rules, DateTime now)
        {
            ScheduleRule rule = FindRule(rules, now);
            return string.Join(",", GetPattern(rule));
        }

        /// <summary>
        /// Keys the play the same way IsRecent looks it up; a track with neither title key nor file
        /// name is ignored.
        /// </summary>
        public void RememberPlayed(PlaylistTrack track, DateTime playedAt)
        {
            if (track == null)
            {
                return;
            }
            string key = TrackTitleKey(track.Artist, track.Title);
            if (key.Length == 0)
            {
                key = NormalizeFile(track.FileName);
            }
            if (key.Length > 0)
            {
                recentAutoPlays[key] = playedAt;
            }
        }

        /// <summary>
        /// Candidates must match the category through RadioCategories.Same, must not be spots, and
        /// must not already be queued by file or title. With honorRecent set, they must also be
        /// outside the separation window.
        /// </summary>
        private Song PickSong(
            IList<Song> songs,
            string category,
            ISet<string> queuedFiles,
            ISet<string> queuedTitles,
            DateTime now,
            bool honorRecent)
        {
            List<Song> matches = songs
                .Where(s => RadioCategories.Same(s.Category, category))
                .Where(s => !RadioCategories.IsSpots(s.Category))
                .Where(s => !queuedFiles.Contains(NormalizeFile(s.FileName)))
                .Where(s => !queuedTitles.Contains(TrackTitleKey(s.Artist, s.Title)))
                .Where(s => !honorRecent || !IsRecent(s, now))
                .ToList();

            if (matches.Count == 0)
            {
                return null;
            }

            return PickByPriority(matches, now);
        }

        /// <summary>
        /// Same filters as PickSong without the category test, and recency is always honored.
        /// </summary>
        private Song PickAnySong(
            IList<Song> songs,
            ISet<string> queuedFiles,
            ISet<string> queuedTitles,
            DateTime now)
        {
            List<Song> matches = songs
                .Where(s => !RadioCategories.IsSpots(s.Category))
                .Where(s => !queuedFiles.Contains(NormalizeFile(s.FileName)))
                .Where(s => !queuedTitles.Contains(TrackTitleKey(s.Artist, s.Title)))
                .Where(s => !IsRecent(s, now))
                .ToList();

            if (matches.Count == 0)
            {
                return null;
            }

            return PickByPriority(matches, now);
        }

        /// <summary>
        /// Last resort: only spots and queue duplicates are excluded, so a recently played song may
        /// return.
        /// </summary>
        private Song PickFallbackSong(IList<Song> songs, ISet<string> queuedFiles, ISet<string> queuedTitles, DateTime now)
        {
            List<Song> matches = songs
                .Where(s => !RadioCategories.IsSpots(s.Category))
                .Where(s => !queuedFiles.Contains(NormalizeFile(s.FileName)))
                .Where(s => !queuedTitles.Contains(TrackTitleKey(s.Artist, s.Title)))
                .ToList();
            return matches.Count == 0 ? null : PickByPriority(matches, now);
        }

        /// <summary>
        /// New entries take precedence over the whole match list. For example, with songIndex 7 and
        /// three new entries, index 1 is picked and songIndex becomes 8. Lists keep library order,
        /// so picks rotate rather than being drawn at random.
        /// </summary>
        private Song PickByPriority(IList<Song> matches, DateTime now)
        {
            List<Song> newEntries = matches.Where(song => IsNewEntry(song, now)).ToList();
            if (newEntries.Count > 0)
            {
                return newEntries[songIndex++ % newEntries.Count];
            }
            return matches[songIndex++ % matches.Count];
        }

        /// <summary>
        /// Rules are checked in list order and the first match wins. StartHour &lt;= EndHour means
        /// the window [start, end); otherwise it wraps midnight, e.g. 22 to 6 matches hours 22–23
        /// and 0–5. Equal start and end match no hour. Null means no rule applies, which GetPattern
        /// turns into the music-only pattern.
        /// </summary>
        private static ScheduleRule FindRule(IList<ScheduleRule> rules, DateTime now)
        {
            if (rules == null)
            {
                return null;
            }

            int hour = now.Hour;
            foreach (ScheduleRule rule in rules)
            {
                if (!RuleAppliesToDay(rule, now.DayOfWeek))
                {
                    continue;
                }
                bool inWindow = rule.StartHour <= rule.EndHour
                    ? hour >= rule.StartHour && hour < rule.EndHour
                    : hour >= rule.StartHour || hour < rule.EndHour;
                if (inWindow)
                {
                    return rule;
                }
            }
            return null;
        }

        /// <summary>
        /// A blank day list means every day. Each comma entry may be a DayOfWeek number (0 Sunday
        /// to 6 Saturday) or a case-insensitive day name, so "1,Friday" matches Monday and Friday.
        /// </summary>
        private static bool RuleAppliesToDay(ScheduleRule rule, DayOfWeek day)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.DaysOfWeek))
            {
                return true;
            }
            string[] parts = rule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int numeric;
                if (int.TryParse(part.Trim(), out numeric) && numeric == (int)day)
                {
                    return true;
                }
                DayOfWeek parsed;
                if (Enum.TryParse(part.Trim(), true, out parsed) && parsed == day)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With no rule the pattern is RadioCategories.MusicOnly. A pattern that splits to nothing,
        /// e.g. empty or only commas, falls back to a single "Pop" slot, so the modulo in Refill
        /// never divides by zero.
        /// </summary>
        private static string[] GetPattern(ScheduleRule rule)
        {
            string pattern = rule == null ? string.Join(",", RadioCategories.MusicOnly) : rule.CategoryPattern;
            string[] parts = pattern.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }
            return parts.Length == 0 ? new[] { "Pop" } : parts;
        }

        /// <summary>
        /// A song is recent when its key was played less than SongSeparationMinutes ago, with a
        /// floor of one minute; e.g. separation 60 and a play 45 minutes ago counts as recent.
        /// </summary>
        private bool IsRecent(Song song, DateTime now)
        {
            string key = TrackTitleKey(song.Artist, song.Title);
            if (key.Length == 0)
            {
                key = NormalizeFile(song.FileName);
            }
            DateTime playedAt;
            return recentAutoPlays.TryGetValue(key, out playedAt)
                && now.Subtract(playedAt).TotalMinutes < Math.Max(1, settings.SongSeparationMinutes);
        }

        private static bool IsNewEntry(Song song, DateTime now)
        {
            // DateTime.MinValue means no date was recorded; future dates give negative days and
            // also do not qualify.
            if (song == null || song.DateAdded == DateTime.MinValue)
            {
                return false;
            }
            double days = now.Subtract(song.DateAdded).TotalDays;
            return days >= 0 && days <= NewEntryPriorityDays;
        }

        /// <summary>
        /// Joins normalized artist and title with "|"; e.g. "  The Band " and "Song!" give "the
        /// band|song". Both blank gives an empty string, which callers skip.
        /// </summary>
        internal static string TrackTitleKey(string artist, string title)
        {
            string key = NormalizeText(artist) + "|" + NormalizeText(title);
            return key == "|" ? string.Empty : key;
        }

        /// <summary>
        /// Lowercases, drops punctuation and symbols, and turns whitespace runs into single spaces,
        /// so "Don't  Stop " becomes "dont stop".
        /// </summary>
        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            string lower = value.Trim().ToLowerInvariant();
            System.Text.StringBuilder builder = new System.Text.StringBuilder(lower.Length);
            foreach (char ch in lower)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                }
                else if (char.IsWhiteSpace(ch))
                {
                    builder.Append(' ');
                }
            }
            return string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string NormalizeFile(string fileName)
        {
            // Uses the music import path normalization, so queue entries and library songs compare
            // by the same rule.
            return MusicImportService.NormalizePath(fileName);
        }
    }
}
