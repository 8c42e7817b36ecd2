/*
 * Output device choices and audio processing options. Default points both outputs at the system
 * default device, with named engine, curve and level modes and SafetyLimiter on.
 */
namespace FenvaBex.Models
{
    public sealed class MonitorSettings
    {
        public string MainDeviceId { get; set; }
        public string MainDeviceName { get; set; }
        public string MonitorDeviceId { get; set; }
        public string MonitorDeviceName { get; set; }
        public string AudioEngineMode { get; set; }
        public string MixCurve { get; set; }
        public string AutoLevelMode { get; set; }
        public bool SafetyLimiter { get; set; }

        /// <summary>
        /// Both outputs on the system default device, with the values
        /// MainForm.NormalizeMonitorSettings leaves as they are.
        /// </summary>
        public static MonitorSettings Default()
        {
            return new MonitorSettings
            {
                MainDeviceId = string.Empty,
                MainDeviceName = "Windows Default",
                MonitorDeviceId = string.Empty,
                MonitorDeviceName = "Windows Default",
                AudioEngineMode = "WINDOWS_SAFE",
                MixCurve = "SMOOTH_RADIO",
                AutoLevelMode = "CLASSIC",
                SafetyLimiter = true
            };
        }
    }
}
