using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using FenvaBex.Models;

namespace FenvaBex.Audio
{
    /// <summary>
    /// Previews one song at a time on an MCI alias of its own, apart from the decks, and reports
    /// the result of the last operation in Status.
    /// </summary>
    sealed class MonitorAudioPlayer
    {
        private const string Alias = "nortarex_MONITOR";

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int waveOutGetDevCapsW(IntPtr deviceId, ref WaveOutCaps caps, int size);

        public string Status { get; private set; }

        public MonitorAudioPlayer()
        {
            this.Status = "Monitor ready.";
        }

        /// <summary>
        /// Like the decks, the preview plays on the Windows default output device, so deviceId is
        /// not used.
        /// </summary>
        public void Play(Song song, string deviceId)
        {
            // Only one preview plays at a time, and MCI refuses to open an alias that is still
            // open, so an earlier preview is closed first.
            this.Close();

            int result = mciSendString("open \"" + song.FileName + "\" alias " + Alias, null, 0, IntPtr.Zero);
            if (result != 0)
            {
                this.Status = "Could not open monitor file. Error " + result + ": " + song.FileName;
                return;
            }

            // The preview always starts at the beginning of the file, whatever its cue points.
            result = mciSendString("play " + Alias + " from 0", null, 0, IntPtr.Zero);
            this.Status = result == 0 ? "Monitor playing: " + song.Artist + " - " + song.Title : "Could not play monitor. Error " + result + ".";
        }

        public void Stop()
        {
            this.Close();
            this.Status = "Monitor stopped.";
        }

        /// <summary>
        /// The system default device comes first, with the blank id MonitorSettings.Default keeps,
        /// followed by each wave output device under its index.
        /// </summary>
        public List<MonitorAudioDevice> GetDevices()
        {
            List<MonitorAudioDevice> devices = new List<MonitorAudioDevice>();
            devices.Add(new MonitorAudioDevice { Id = string.Empty, Name = "Windows Default" });

            int count = waveOutGetNumDevs();
            for (int i = 0; i < count; i++)
            {
                WaveOutCaps caps = new WaveOutCaps();
                // A device whose capabilities cannot be read is left out.
                if (waveOutGetDevCapsW(new IntPtr(i), ref caps, Marshal.SizeOf(typeof(WaveOutCaps))) == 0)
                {
                    devices.Add(new MonitorAudioDevice { Id = i.ToString(), Name = caps.Name });
                }
            }

            return devices;
        }

        private void Close()
        {
            // With nothing open MCI answers an error for the alias, which is ignored.
            mciSendString("stop " + Alias, null, 0, IntPtr.Zero);
            mciSendString("close " + Alias, null, 0, IntPtr.Zero);
        }

        /// <summary>
        /// WAVEOUTCAPSW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveOutCaps
        {
            public short ManufacturerId;
            public short ProductId;
            public int DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Name;
            public int Formats;
            public short Channels;
            public short Reserved;
            public int Support;
        }
    }
}
