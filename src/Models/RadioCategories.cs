using System;
using System.Linq;

namespace FenvaBex.Models
{
    /// <summary>
    /// The station's categories: the music ones, then JINGLES and SPOTS.
    /// </summary>
    public static class RadioCategories
    {
        public const string Jingles = "JINGLES";
        public const string Spots = "SPOTS";

        public static readonly string[] All = { "Pop", "Rock", "Dance", "Greek", "Ballads", "Oldies", Jingles, Spots };

        public static readonly string[] MusicOnly = All.Where(category => !IsJingles(category) && !IsSpots(category)).ToArray();

        /// <summary>
        /// Trimmed and ignoring case: " pop " is the same as "POP".
        /// </summary>
        public static bool Same(string first, string second)
        {
            return string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSpots(string category)
        {
            return Same(category, Spots);
        }

        public static bool IsJingles(string category)
        {
            return Same(category, Jingles);
        }
    }
}
