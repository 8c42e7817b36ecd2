/*
 * Mutable record of one commercial spot file with its library data, its placement flags and the
 * text fields that time it.
 */
namespace FenvaBex.Models
{
    /// <summary>
    /// A commercial spot file.
    /// </summary>
    public sealed class SpotItem
    {
        public int Id { get; set; }
        public string Client { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string Duration { get; set; }
        public bool Active { get; set; }
        public int Position { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Day, Hour and Minute are kept as text, not as numbers or a DateTime.
        /// </summary>
        public string Day { get; set; }
        public string Hour { get; set; }
        public string Minute { get; set; }
        public string Notes { get; set; }
        public bool Checked { get; set; }
    }
}
