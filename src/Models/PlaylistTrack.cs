/*
 * Plain mutable row for the on-air queue or history, with start time and duration kept as display
 * text while cue points are integer milliseconds.
 */
namespace FenvaBex.Models
{
    /// <summary>
    /// A row of the on-air queue or the history.
    /// </summary>
    public sealed class PlaylistTrack
    {
        public int Position { get; set; }
        public string StartTime { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Duration { get; set; }
        public string Player { get; set; }
        /// <summary>
        /// Holds labels such as NEW ENTRY PRIORITY, AUTO REFILL or MANUAL, which the queue tests
        /// compare as exact strings.
        /// </summary>
        public string Status { get; set; }
        public string FileName { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
    }
}
