/*
 * Mutable holder for one program-list entry with the song fields of PlaylistTrack but no start
 * time, player or status; cue points are integer milliseconds.
 */
namespace FenvaBex.Models
{
    /// <summary>
    /// A track of a program list.
    /// </summary>
    public sealed class ProgramTrackItem
    {
        public int Position { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Duration { get; set; }
        public string FileName { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
    }
}
