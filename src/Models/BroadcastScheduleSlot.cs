namespace FenvaBex.Models
{
    /// <summary>
    /// A weekly window in which the broadcast stream is relayed.
    /// </summary>
    public sealed class BroadcastScheduleSlot
    {
        public bool Active { get; set; }
        public string Day { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
