using System.Collections.Generic;

namespace FenvaBex.Models
{
    /// <summary>
    /// The rotation rules the category schedule starts from.
    /// </summary>
    public static class MusicRotationPlanner
    {
        /// <summary>
        /// One rule for each category in RadioCategories.All, in that order, holding the values
        /// CategoryScheduleForm.CommitRules falls back to for an empty cell: play 1, repeat after 1
        /// play, 120 seconds, 60 minutes, Jadu play 1, Jadu counts 0, priority 50.
        /// </summary>
        public static List<ScheduleRule> GetDefaultRules()
        {
            List<ScheduleRule> rules = new List<ScheduleRule>();
            foreach (string category in RadioCategories.All)
            {
                rules.Add(new ScheduleRule
                {
                    Category = category,
                    PlayNumber = 1,
                    RepeatAfterPlayCount = 1,
                    RepeatAfterSeconds = 120,
                    MinutesBeforeRepeat = 60,
                    JaduPlayNumber = 1,
                    JaduRepeatAfterPlayCount = 0,
                    JaduRepeatAfterSeconds = 0,
                    OverwriteJaduSchedule = false,
                    Priority = 50,
                    Notes = string.Empty
                });
            }
            return rules;
        }
    }
}
