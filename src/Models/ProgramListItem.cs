using System.Collections.Generic;

namespace FenvaBex.Models
{
    /// <summary>
    /// A named list of tracks that a program schedule queues first.
    /// </summary>
    public sealed class ProgramListItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<ProgramTrackItem> Tracks { get; set; } = new List<ProgramTrackItem>();

        /// <summary>
        /// ProgramCreatorForm adds the lists themselves to its list chooser, which shows this text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
