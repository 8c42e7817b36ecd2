// PLACEHOLDER for issue 7 (PRO-locked classes): delete this file once the real classes exist.
using System.Collections.Generic; using FenvaBex.Models;
namespace FenvaBex.Services { public class AutoCueService { public AutoCueResult Scan(Song s) => new AutoCueResult(); } }
namespace FenvaBex.Forms { public class MonitorSettingsForm : System.Windows.Forms.Form { public MonitorSettingsForm(MonitorSettings s, List<FenvaBex.Audio.MonitorAudioDevice> d){} public MonitorSettings Settings = null; } public class ProgramClockForm : System.Windows.Forms.Form { public ProgramClockForm(System.DateTime d){} public System.DateTime ScheduledAt; } }
namespace FenvaBex.Models { public static class MusicRotationPlanner { public static List<ScheduleRule> GetDefaultRules() => new List<ScheduleRule>(); } }
