namespace FenvaBex.Models
{
    /// <summary>
    /// A rotation rule: the category pattern for an hour range on some days, and the category's play counts.
    /// </summary>
    public sealed class ScheduleRule
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string CategoryPattern { get; set; }
        public string DaysOfWeek { get; set; }
        public int StartHour { get; set; }
        public int EndHour { get; set; }
        public int PlayNumber { get; set; }
        public int RepeatAfterPlayCount { get; set; }
        public int RepeatAfterSeconds { get; set; }
        public int MinutesBeforeRepeat { get; set; }
        public int JaduPlayNumber { get; set; }
        public int JaduRepeatAfterPlayCount { get; set; }
        public int JaduRepeatAfterSeconds { get; set; }
        public bool OverwriteJaduSchedule { get; set; }
        public int Priority { get; set; }
        public string Notes { get; set; }
    }
}
