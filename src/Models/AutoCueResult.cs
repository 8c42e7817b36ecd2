namespace FenvaBex.Models
{
    /// <summary>
    /// What AutoCueService.Scan found in a file: the audible part and its levels.
    /// </summary>
    public sealed class AutoCueResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalMilliseconds { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
        public int EffectiveMilliseconds { get; set; }
        public double AverageRms { get; set; }
        public double PeakLevel { get; set; }
    }
}
