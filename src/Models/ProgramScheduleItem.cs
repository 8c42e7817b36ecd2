using System;

namespace FenvaBex.Models
{
    /// <summary>
    /// When a program list goes on air; LastQueuedKey records the run already queued.
    /// </summary>
    public sealed class ProgramScheduleItem
    {
        public int Id { get; set; }
        public int ProgramListId { get; set; }
        public string ProgramName { get; set; }
        public DateTime ScheduledAt { get; set; }
        public bool Active { get; set; }
        public string LastQueuedKey { get; set; }
    }
}
