using System;

namespace FenvaBex.Models
{
    /// <summary>
    /// A library entry: a music track, jingle or spot file with its tags, cue points and measured levels.
    /// </summary>
    public sealed class Song
    {
        public int Id { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Rotation { get; set; }
        public int Year { get; set; }
        public int BPM { get; set; }
        public string Duration { get; set; }
        public string FileName { get; set; }
        public DateTime DateAdded { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
        public bool AutoCueScanned { get; set; }
        public string AutoCueStatus { get; set; }
        public bool AudioLevelScanned { get; set; }
        public double AudioLevelRms { get; set; }
        public double AudioPeakLevel { get; set; }
    }
}
