/*
 * Holds the AutoDJ values: separations in minutes for songs and artists, a category repeat limit,
 * and a cue mode name.
 */
namespace FenvaBex.Models
{
    public sealed class AutoDjSettings
    {
        public int SongSeparationMinutes { get; set; }
        public int ArtistSeparationMinutes { get; set; }
        public int CategoryRepeatLimit { get; set; }
        public string AutoCueMode { get; set; }

        /// <summary>
        /// The values MainForm.NormalizeAutoDjSettings leaves as they are.
        /// </summary>
        public static AutoDjSettings Default()
        {
            // Each call builds a new object, so callers can change the result without affecting
            // later defaults.
            return new AutoDjSettings
            {
                SongSeparationMinutes = 120,
                ArtistSeparationMinutes = 10,
                CategoryRepeatLimit = 3,
                AutoCueMode = "SAFE_AUTO"
            };
        }
    }
}
