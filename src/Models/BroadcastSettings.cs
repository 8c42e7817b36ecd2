/*
 * Broadcast stream and schedule settings. The time window is held twice, as hour/minute numbers
 * and as HH:mm strings, together with a date range, weekdays and schedule slots.
 */
using System;
using System.Collections.Generic;

namespace FenvaBex.Models
{
    public sealed class BroadcastSettings
    {
        public bool Enabled { get; set; }
        public string StreamName { get; set; }
        public string StreamUrl { get; set; }
        public bool UseSchedule { get; set; }
        /// <summary>
        /// Default sets only the StartTime/EndTime strings, so these four numbers stay at 0 in a
        /// default instance.
        /// </summary>
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        public int StopHour { get; set; }
        public int StopMinute { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// The list initializers mean that every new instance, including Default's, starts with
        /// empty Days and ScheduleSlots rather than null.
        /// </summary>
        public List<DayOfWeek> Days { get; set; } = new List<DayOfWeek>();
        public List<BroadcastScheduleSlot> ScheduleSlots { get; set; } = new List<BroadcastScheduleSlot>();

        /// <summary>
        /// No stream, the whole of today, and no schedule slots: the values
        /// MainForm.NormalizeBroadcastSettings leaves as they are.
        /// </summary>
        public static BroadcastSettings Default()
        {
            return new BroadcastSettings
            {
                StreamName = string.Empty,
                StreamUrl = string.Empty,
                StartTime = "00:00",
                EndTime = "23:59",
                StartDate = DateTime.Today,
                EndDate = DateTime.Today
            };
        }
    }
}
