namespace FenvaBex.Models
{
    /// <summary>
    /// An instant (jingle) button and the file it plays.
    /// </summary>
    public sealed class CartItem
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string FileName { get; set; }
    }
}
