using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenvaBex.Models;

namespace FenvaBex.Services
{
    /// <summary>
    /// Turns audio files into library songs. Artist, title and length come from the file's tags
    /// (TagLib#); a file whose tags cannot be read still comes in by its name.
    /// </summary>
    public sealed class MusicImportService
    {
        /// <summary>
        /// The extensions of the ADD SONGS file filter, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new HashSet<string>(
            new[] { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One song for each audio file under the folder that the library does not hold yet, with
        /// Ids counting up from nextId. The library is matched by NormalizePath, ignoring case.
        /// </summary>
        public ImportResult ImportFolder(string folder, List<Song> songs, int nextId)
        {
            HashSet<string> known = new HashSet<string>(songs.Select(song => NormalizePath(song.FileName)), StringComparer.OrdinalIgnoreCase);
            ImportResult result = new ImportResult();
            foreach (string file in EnumerateAudioFiles(folder))
            {
                // Add is false for a path already known, so a file is taken once.
                if (!known.Add(NormalizePath(file))) continue;
                result.ImportedSongs.Add(CreateSongFromFile(file, nextId++));
            }
            return result;
        }

        /// <summary>
        /// The audio files under the folder and all its subfolders, ordered by path ignoring case
        /// (the order Windows lists them in), so the files kept under the demo cap are the same on
        /// every run.
        /// </summary>
        public static IEnumerable<string> EnumerateAudioFiles(string folder)
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(file => AudioExtensions.Contains(Path.GetExtension(file)))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The full path, trimmed, for comparing files ignoring case. Null, blank or invalid paths
        /// give "".
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            try
            {
                return Path.GetFullPath(path.Trim());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tag values win. A blank tag falls back to the file name read as "Artist - Title", or to
        /// the whole name as the title. Unreadable tags leave the name and a "00:00" duration.
        /// </summary>
        public static Song CreateSongFromFile(string file, int id)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            string artist = string.Empty;
            string title = name;
            int separator = name.IndexOf(" - ", StringComparison.Ordinal);
            if (separator > 0 && name.Substring(separator + 3).Trim().Length > 0)
            {
                artist = name.Substring(0, separator).Trim();
                title = name.Substring(separator + 3).Trim();
            }

            string duration = "00:00";
            try
            {
                using (TagLib.File tags = TagLib.File.Create(file))
                {
                    if (!string.IsNullOrWhiteSpace(tags.Tag.FirstPerformer)) artist = tags.Tag.FirstPerformer.Trim();
                    if (!string.IsNullOrWhiteSpace(tags.Tag.Title)) title = tags.Tag.Title.Trim();
                    if (tags.Properties != null) duration = FormatDuration(tags.Properties.Duration);
                }
            }
            catch
            {
                // TagLib throws for corrupt or unsupported files; the name values stay.
            }

            return new Song
            {
                Id = id,
                Artist = artist,
                Title = title,
                Duration = duration,
                FileName = file,
                DateAdded = DateTime.Now
            };
        }

        /// <summary>
        /// Whole minutes and seconds, e.g. 3 min 25.9 s gives "03:25".
        /// </summary>
        private static string FormatDuration(TimeSpan length)
        {
            return ((int)length.TotalMinutes).ToString("00") + ":" + length.Seconds.ToString("00");
        }
    }

    /// <summary>
    /// The songs a folder import found; the caller sets their category and adds them.
    /// </summary>
    public sealed class ImportResult
    {
        public ImportResult()
        {
            ImportedSongs = new List<Song>();
        }

        public List<Song> ImportedSongs { get; private set; }
    }
}
