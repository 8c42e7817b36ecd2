// PLACEHOLDER for issue 3 (audio): delete this file once MonitorAudioPlayer exists.
namespace FenvaBex.Audio { public class MonitorAudioPlayer { public void Stop(){} public string Status => ""; public void Play(FenvaBex.Models.Song s, string id){} public System.Collections.Generic.List<MonitorAudioDevice> GetDevices() => new System.Collections.Generic.List<MonitorAudioDevice>(); } }
