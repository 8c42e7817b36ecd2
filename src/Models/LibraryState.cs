/*
 * A plain container for the whole saved library: the song, cart, playlist, history, rule, spot and
 * program lists, the category names, three settings objects, and a few scalar options.
 */
using System.Collections.Generic;

namespace FenvaBex.Models
{
    /// <summary>
    /// Everything LibraryStore keeps in NortaRexLibrary.xml.
    /// </summary>
    public sealed class LibraryState
    {
        /// <summary>
        /// No property here has an initializer, so a new LibraryState holds null lists and
        /// settings, and MixTimeSeconds is 0, until they are assigned.
        /// </summary>
        public List<Song> Songs { get; set; }
        public List<CartItem> Carts { get; set; }
        public List<PlaylistTrack> Playlist { get; set; }
        public List<PlaylistTrack> History { get; set; }
        public List<ScheduleRule> ScheduleRules { get; set; }
        public List<SpotItem> Spots { get; set; }
        public List<SpotScheduleItem> SpotSchedules { get; set; }
        public List<ProgramListItem> ProgramLists { get; set; }
        public List<ProgramScheduleItem> ProgramSchedules { get; set; }
        public List<string> Categories { get; set; }
        public BroadcastSettings BroadcastSettings { get; set; }
        public AutoDjSettings AutoDjSettings { get; set; }
        public MonitorSettings MonitorSettings { get; set; }
        public string StartupMode { get; set; }
        public string StationLogoPath { get; set; }
        public string CommercialSpotMode { get; set; }
        public double MixTimeSeconds { get; set; }
    }
}
