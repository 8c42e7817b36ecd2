using System;
using System.Xml.Serialization;

namespace FenvaBex.Models
{
    /// <summary>
    /// A spot break entry: the spot file, the time of day and the days it plays on. MainForm's
    /// COMMERCIAL dialog and the SPOTS grid edit the same rows; the grid's EN, DAY, HH, MM and
    /// FILE 1 columns are Active, DaysOfWeek, Time and FileName under the grid's names.
    /// </summary>
    public sealed class SpotScheduleItem
    {
        public int Id { get; set; }
        public int SpotId { get; set; }
        public string SpotTitle { get; set; }
        public string FileName { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// Blank for every day, else DayOfWeek numbers 0-6 separated by commas.
        /// </summary>
        public string DaysOfWeek { get; set; }

        /// <summary>
        /// HH:mm.
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// FIRST, SECOND, THIRD, FOURTH, LAST or blank.
        /// </summary>
        public string PlayOrder { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string LastQueuedDate { get; set; }

        [XmlIgnore]
        public bool Enabled { get { return Active; } set { Active = value; } }

        [XmlIgnore]
        public string Day { get { return DaysOfWeek; } set { DaysOfWeek = value; } }

        [XmlIgnore]
        public string Hour { get { return TimePart(0); } set { Time = JoinTime(value, Minute); } }

        [XmlIgnore]
        public string Minute { get { return TimePart(1); } set { Time = JoinTime(Hour, value); } }

        [XmlIgnore]
        public string File1 { get { return FileName; } set { FileName = value; } }

        public string Repeat { get; set; }
        public string File2 { get; set; }
        public string SpotCategory { get; set; }
        public string PackId { get; set; }
        public string PickMode { get; set; }
        public int MinDisplayTotalSeconds { get; set; }
        public int ExpectedSpotCount { get; set; }
        public bool ReverseMode { get; set; }
        public string CheckEveryMinute { get; set; }
        public string PanelSlot { get; set; }
        public bool HardBreak { get; set; }
        public string UseCount { get; set; }
        public int RunCount { get; set; }
        public int InternalCount { get; set; }
        public int Retry { get; set; }
        public string Visual { get; set; }
        public string Date { get; set; }
        public string KP { get; set; }
        public string ExID { get; set; }
        public int Vol { get; set; }
        public string NowPlaying { get; set; }
        public bool LoopExact { get; set; }
        public string PriID { get; set; }
        public bool Random { get; set; }
        public bool PlayNow { get; set; }
        public bool CheckOnMinute { get; set; }
        public string Count { get; set; }

        private string TimePart(int index)
        {
            string[] parts = (Time ?? string.Empty).Split(':');
            return parts.Length > index ? parts[index].Trim() : string.Empty;
        }

        /// <summary>
        /// Numbers are written with two digits and a blank part as 00: "9" and "5" give "09:05".
        /// Both parts blank give a blank time.
        /// </summary>
        private static string JoinTime(string hour, string minute)
        {
            if (string.IsNullOrWhiteSpace(hour) && string.IsNullOrWhiteSpace(minute)) return string.Empty;
            return TwoDigits(hour) + ":" + TwoDigits(minute);
        }

        private static string TwoDigits(string value)
        {
            int number;
            return int.TryParse((value ?? string.Empty).Trim(), out number) ? number.ToString("00") : (value ?? string.Empty).Trim().PadLeft(2, '0');
        }
    }
}
