/*
 * Enforces a two-hour trial counted in seconds of running time rather than calendar days. Start
 * creates the process-wide instance, and Initialize loads signed state from up to three data
 * folders, tied to a hashed machine identifier. The caller then invokes Tick periodically: it adds
 * elapsed time at up to 60 seconds per call, raises one-time 60- and 30-minute notices, and marks
 * expiry. State from another machine, an unreadable or badly signed copy, or a clock set back more
 * than five minutes all lead to an expired state. Each save writes the same HMAC-signed line to
 * every copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenvaBex.Services
{
    public sealed class DemoTrialService
    {
        public const int TotalSeconds = 7200;

        /// <summary>
        /// Combined with the machine id to form the HMAC key, so a file signed on one machine fails
        /// verification on another.
        /// </summary>
        private const string Secret = "DEMO_SIGNING_KEY_PLACEHOLDER";
        /// <summary>
        /// Minimum spacing between routine saves in Tick; notices and expiry save immediately.
        /// </summary>
        private const int SaveIntervalSeconds = 5;
        /// <summary>
        /// Set by Start; Current stays null until Start has run once.
        /// </summary>
        private static DemoTrialService current;

        private readonly List<string> statePaths;
        private DemoState state;
        private string pcId;
        /// <summary>
        /// Runtime is credited up to this mark, which advances only by whole seconds credited, so
        /// fractions carry over to the next Tick.
        /// </summary>
        private DateTime lastRuntimeUtc;
        private DateTime lastSaveUtc;
        /// <summary>
        /// Makes Initialize run once per instance, so Tick can call it every time without
        /// reloading.
        /// </summary>
        private bool initialized;

        private DemoTrialService()
        {
            statePaths = BuildStatePaths();
        }

        public static DemoTrialService Current
        {
            get { return current; }
        }

        /// <summary>
        /// Repeat calls return the same instance, and Initialize does its work only on the first.
        /// </summary>
        public static DemoTrialService Start()
        {
            if (current == null)
            {
                current = new DemoTrialService();
            }
            current.Initialize();
            return current;
        }

        public bool IsExpired
        {
            get { return state != null && state.Expired; }
        }

        /// <summary>
        /// Never negative; before state is loaded it reports the full allowance.
        /// </summary>
        public int RemainingSeconds
        {
            get
            {
                if (state == null)
                {
                    return TotalSeconds;
                }
                return Math.Max(0, TotalSeconds - state.UsedSeconds);
            }
        }

        public string PcId
        {
            get { return pcId ?? string.Empty; }
        }

        public string RemainingLabel
        {
            get { return FormatRemaining(RemainingSeconds); }
        }

        /// <summary>
        /// pcId must be computed before LoadState and any save, because loading compares against it
        /// and signing keys on it.
        /// </summary>
        public void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            pcId = BuildPcId();
            state = LoadState();
            // No file anywhere and no invalid copy means a first run, so fresh state starts at
            // zero used seconds.
            if (state == null)
            {
                state = new DemoState
                {
                    PcId = pcId,
                    FirstUtcTicks = DateTime.UtcNow.Ticks,
                    LastUtcTicks = DateTime.UtcNow.Ticks,
                    UsedSeconds = 0,
                    Expired = false,
                    Notice60Shown = false,
                    Notice30Shown = false
                };
            }
            if (!string.Equals(state.PcId, pcId, StringComparison.OrdinalIgnoreCase))
            {
                state = CreateExpiredState();
            }
            if (state.UsedSeconds >= TotalSeconds)
            {
                state.Expired = true;
            }
            // Counting starts now, so time while the application was closed is not charged.
            lastRuntimeUtc = DateTime.UtcNow;
            lastSaveUtc = DateTime.MinValue;
            // Writes at once so every copy location holds the current state, including a newly
            // created or expired one.
            SaveState();
        }

        /// <summary>
        /// Checks run in order: already expired, clock set back, accrual, exhaustion, notices, then
        /// the throttled save. At most one notice is returned per call.
        /// </summary>
        public DemoNotice Tick()
        {
            Initialize();
            DateTime nowUtc = DateTime.UtcNow;
            if (state.Expired)
            {
                SaveState();
                return DemoNotice.Expired();
            }

            // LastUtcTicks is refreshed on every save, so a clock set back more than five minutes
            // from it ends the trial; smaller backward drift is tolerated.
            if (state.LastUtcTicks > 0 && nowUtc.Ticks < state.LastUtcTicks - TimeSpan.FromMinutes(5).Ticks)
            {
                state.Expired = true;
                SaveState();
                return DemoNotice.Expired();
            }

            TimeSpan elapsed = nowUtc.Subtract(lastRuntimeUtc);
            double rawSeconds = elapsed.TotalSeconds;
            if (rawSeconds > 0)
            {
                // Each call credits at most 60 whole seconds, and the mark moves only by the
                // amount credited, so a longer gap is charged over later calls; e.g. 150.7 s
                // elapsed adds 60 and leaves 90.7 s pending.
                int addSeconds = (int)Math.Floor(Math.Min(rawSeconds, 60.0));
                if (addSeconds > 0)
                {
                    state.UsedSeconds += addSeconds;
                    lastRuntimeUtc = lastRuntimeUtc.AddSeconds(addSeconds);
                }
            }
            else if (rawSeconds < -5)
            {
                // The runtime mark is more than five seconds ahead of now, meaning the clock moved
                // backwards.
                state.Expired = true;
                SaveState();
                return DemoNotice.Expired();
            }

            state.LastUtcTicks = nowUtc.Ticks;
            if (state.UsedSeconds >= TotalSeconds)
            {
                // Clamped so the stored count never exceeds the allowance.
                state.UsedSeconds = TotalSeconds;
                state.Expired = true;
                SaveState();
                return DemoNotice.Expired();
            }

            int remaining = RemainingSeconds;
            // Thresholds are 1800 and 3600 remaining seconds; each notice fires once, and its flag
            // is persisted so a restart does not repeat it.
            if (remaining <= 30 * 60 && !state.Notice30Shown)
            {
                state.Notice30Shown = true;
                SaveState();
                return new DemoNotice("AIR PLAY DEMO", "30 minutes left");
            }
            if (remaining <= 60 * 60 && !state.Notice60Shown)
            {
                state.Notice60Shown = true;
                SaveState();
                return new DemoNotice("AIR PLAY DEMO", "1 hour left");
            }

            // Routine saves are throttled to one per SaveIntervalSeconds.
            if (nowUtc.Subtract(lastSaveUtc).TotalSeconds >= SaveIntervalSeconds)
            {
                SaveState();
            }
            return DemoNotice.None();
        }

        /// <summary>
        /// A later copy replaces the current choice when it is expired, has more used seconds, or
        /// has a later last-save time. If no copy is usable but any was unreadable, mismatched or
        /// threw, an expired state is returned; if no file exists at all, null signals a first run.
        /// </summary>
        private DemoState LoadState()
        {
            DemoState best = null;
            bool foundInvalid = false;
            foreach (string path in statePaths)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    DemoState loaded;
                    if (!TryReadState(path, out loaded))
                    {
                        foundInvalid = true;
                        continue;
                    }
                    if (!string.Equals(loaded.PcId, pcId, StringComparison.OrdinalIgnoreCase))
                    {
                        foundInvalid = true;
                        continue;
                    }
                    if (best == null || loaded.Expired || loaded.UsedSeconds > best.UsedSeconds || loaded.LastUtcTicks > best.LastUtcTicks)
                    {
                        best = loaded;
                    }
                }
                catch
                {
                    foundInvalid = true;
                }
            }
            if (best == null && foundInvalid)
            {
                return CreateExpiredState();
            }
            return best;
        }

        /// <summary>
        /// Format is Base64 of the payload, a dot, then the Base64 HMAC. The payload has eight
        /// pipe-separated fields: version, machine id, first ticks, last ticks, used seconds,
        /// expired flag, 60-minute flag, 30-minute flag. Invalid Base64 throws, and LoadState
        /// catches that as an invalid copy.
        /// </summary>
        private bool TryReadState(string path, out DemoState loaded)
        {
            loaded = null;
            string line = File.ReadAllText(path).Trim();
            // Splits on the first dot only.
            string[] wrapper = line.Split(new[] { '.' }, 2);
            if (wrapper.Length != 2)
            {
                return false;
            }
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(wrapper[0]));
            string expected = Sign(payload);
            // The signature is verified before any field is parsed.
            if (!SlowEquals(expected, wrapper[1]))
            {
                return false;
            }
            string[] parts = payload.Split('|');
            if (parts.Length != 8)
            {
                return false;
            }
            long first;
            if (!long.TryParse(parts[2], out first))
            {
                return false;
            }
            long last;
            if (!long.TryParse(parts[3], out last))
            {
                return false;
            }
            int used;
            if (!int.TryParse(parts[4], out used))
            {
                return false;
            }
            bool expired;
            if (!bool.TryParse(parts[5], out expired))
            {
                return false;
            }
            bool notice60;
            if (!bool.TryParse(parts[6], out notice60))
            {
                return false;
            }
            bool notice30;
            if (!bool.TryParse(parts[7], out notice30))
            {
                return false;
            }

            loaded = new DemoState
            {
                PcId = parts[1],
                FirstUtcTicks = first,
                LastUtcTicks = last,
                UsedSeconds = Math.Max(0, used),
                Expired = expired,
                Notice60Shown = notice60,
                Notice30Shown = notice30
            };
            // loaded is filled even for another version string, but the false result makes
            // LoadState treat that copy as invalid.
            return string.Equals(parts[0], "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Stamps LastUtcTicks, the reference for the clock check in Tick. A failure on one path is
        /// swallowed so the other copies are still written, and the hidden and system attributes
        /// are applied on a best-effort basis.
        /// </summary>
        private void SaveState()
        {
            if (state == null)
            {
                return;
            }
            state.LastUtcTicks = DateTime.UtcNow.Ticks;
            string payload = "1|" + state.PcId + "|" + state.FirstUtcTicks + "|" + state.LastUtcTicks + "|" +
                state.UsedSeconds + "|" + state.Expired + "|" + state.Notice60Shown + "|" + state.Notice30Shown;
            // Booleans serialize as "True" or "False", which bool.TryParse reads back.
            string content = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Sign(payload);
            foreach (string path in statePaths)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllText(path, content);
                    try
                    {
                        File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                    // Try the next copy.
                }
            }
            // Set even when every write failed, so Tick still waits the full interval before
            // retrying.
            lastSaveUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Notice flags are set so an expired state never raises countdown notices.
        /// </summary>
        private DemoState CreateExpiredState()
        {
            return new DemoState
            {
                PcId = pcId,
                FirstUtcTicks = DateTime.UtcNow.Ticks,
                LastUtcTicks = DateTime.UtcNow.Ticks,
                UsedSeconds = TotalSeconds,
                Expired = true,
                Notice60Shown = true,
                Notice30Shown = true
            };
        }

        private string Sign(string payload)
        {
            byte[] key = Encoding.UTF8.GetBytes(Secret + "|" + pcId);
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Walks to the longer length and ORs every character difference with the length
        /// difference, so the running time does not depend on where the first mismatch is.
        /// </summary>
        private static bool SlowEquals(string a, string b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            int diff = a.Length ^ b.Length;
            int max = Math.Max(a.Length, b.Length);
            for (int i = 0; i < max; i++)
            {
                char left = i < a.Length ? a[i] : '\0';
                char right = i < b.Length ? b[i] : '\0';
                diff |= left ^ right;
            }
            return diff == 0;
        }

        /// <summary>
        /// Per-user local, per-user roaming and all-users data folders, in that order; any folder
        /// that cannot be resolved is skipped.
        /// </summary>
        private static List<string> BuildStatePaths()
        {
            List<string> result = new List<string>();
            AddStatePath(result, Environment.SpecialFolder.LocalApplicationData);
            AddStatePath(result, Environment.SpecialFolder.ApplicationData);
            AddStatePath(result, Environment.SpecialFolder.CommonApplicationData);
            return result;
        }

        private static void AddStatePath(IList<string> result, Environment.SpecialFolder specialFolder)
        {
            try
            {
                string basePath = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrWhiteSpace(basePath))
                {
                    return;
                }
                result.Add(Path.Combine(basePath, "AirPlay", "Demo", "ap106demo.dat"));
            }
            catch
            {
                // Skip unavailable folder.
            }
        }

        /// <summary>
        /// Hashes machine name, OS version string, processor count, system drive root and its
        /// volume serial with SHA-256, keeping the first 10 bytes as 20 uppercase hex characters. A
        /// change to any input changes the id, so existing copies no longer match and load as
        /// invalid.
        /// </summary>
        private static string BuildPcId()
        {
            // Falls back to the directory separator when SystemDirectory is empty.
            string root = Path.GetPathRoot(string.IsNullOrEmpty(Environment.SystemDirectory) ? Path.DirectorySeparatorChar.ToString() : Environment.SystemDirectory);
            string raw = Environment.MachineName + "|" +
                         Environment.OSVersion.VersionString + "|" +
                         Environment.ProcessorCount + "|" +
                         root + "|" + GetVolumeSerial(root);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length && i < 10; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        private static string GetVolumeSerial(string root)
        {
            try
            {
                uint serial;
                uint maxLen;
                uint flags;
                // Win32 volume query for the serial; a false result or any exception, such as the
                // library being unavailable, yields an empty serial.
                bool ok = GetVolumeInformation(root, null, 0, out serial, out maxLen, out flags, null, 0);
                return ok ? serial.ToString("X8") : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FormatRemaining(int seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            // Hours are not wrapped at 24, e.g. 5400 seconds gives "01:30:00".
            return ((int)span.TotalHours).ToString("00") + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// In-memory form of the eight payload fields, excluding the version.
        /// </summary>
        private sealed class DemoState
        {
            public string PcId { get; set; }
            public long FirstUtcTicks { get; set; }
            public long LastUtcTicks { get; set; }
            public int UsedSeconds { get; set; }
            public bool Expired { get; set; }
            public bool Notice60Shown { get; set; }
            public bool Notice30Shown { get; set; }
        }
    }

    /// <summary>
    /// Result of Tick: None has an empty message, so HasMessage is false, and only Expired sets
    /// IsExpired.
    /// </summary>
    public sealed class DemoNotice
    {
        public DemoNotice(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; private set; }
        public string Message { get; private set; }
        public bool HasMessage
        {
            get { return !string.IsNullOrWhiteSpace(Message); }
        }
        public bool IsExpired { get; private set; }

        public static DemoNotice None()
        {
            return new DemoNotice(string.Empty, string.Empty);
        }

        public static DemoNotice Expired()
        {
            return new DemoNotice("AIR PLAY DEMO", "DEMO TIME EXPIRED") { IsExpired = true };
        }
    }
}
