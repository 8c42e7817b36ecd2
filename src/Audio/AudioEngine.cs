/*
 * Plays named decks, passed in as player strings, through three back ends. Local files and the
 * last fallback for streams go through winmm MCI string commands. Streams go through a late-bound
 * Windows Media Player COM object. The BROADCAST deck can also use a helper executable that is
 * extracted from the assembly's resources and driven over its standard input. Most public calls
 * route the same way: the BROADCAST helper when it is running, then the COM stream maps, then the
 * MCI alias map. Close clears whichever of the three a name uses, so a deck must be loaded before
 * Play, Seek or Pause do anything. Results are reported through Status, not through exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using FenvaBex.Models;

namespace FenvaBex.Audio
{
    sealed class AudioEngine
    {
        /// <summary>
        /// Added to a song's cue end so playback runs a little past it. Example: cue end 180000 and
        /// length 200000 give 181500; cue end 199000 gives 200000, capped by the length.
        /// </summary>
        private const int CuePlaybackEndSafetyMilliseconds = 1500;
        /// <summary>
        /// Maps a player name to the MCI alias opened for it. A player found here is an MCI deck,
        /// whether it holds a file or a stream opened through MCI.
        /// </summary>
        private readonly Dictionary<string, string> deckAliases;
        /// <summary>
        /// Holds the song for each loaded player, or a made-up "Broadcast" song for streams. Cue
        /// values are read from here, and a missing entry means no cue limits.
        /// </summary>
        private readonly Dictionary<string, Song> loadedSongs;
        /// <summary>
        /// These three maps share the same keys. TryLoadStreamWithWindowsMediaPlayer fills all
        /// three together, and Close removes all three together.
        /// </summary>
        private readonly Dictionary<string, object> streamPlayers;
        private readonly Dictionary<string, object> streamControls;
        private readonly Dictionary<string, object> streamSettings;
        /// <summary>
        /// Stays null unless TryLoadStreamWithHelper succeeded for BROADCAST. Close disposes it and
        /// sets it back to null.
        /// </summary>
        private BroadcastHelperClient broadcastHelper;
        /// <summary>
        /// Last helper volume on a 0..100 scale, where 0 means standby. Pause and Stop reset it to
        /// 0, so after them Play only calls Standby until SetVolume gives a positive value.
        /// </summary>
        private int broadcastHelperVolume;

        /// <summary>
        /// winmm call that takes a text command. It returns 0 on success or an MCI error code, and
        /// writes status text into returnValue when a buffer is passed.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        /// <summary>
        /// Text describing the outcome of the last public action. SetVolume, the getters and
        /// CloseAll leave it unchanged.
        /// </summary>
        public string Status { get; private set; }

        public AudioEngine()
        {
            this.deckAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            this.loadedSongs = new Dictionary<string, Song>(StringComparer.OrdinalIgnoreCase);
            this.streamPlayers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            this.streamControls = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            this.streamSettings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            this.Status = "Windows audio player ready.";
        }

        /// <summary>
        /// None of the three arguments is read.
        /// </summary>
        public void SetOutputDevice(string deviceId, string deviceName, string engineMode)
        {
            // Playback always uses the Windows default output device.
            this.Status = "Windows audio player ready.";
        }

        /// <summary>
        /// An empty or null song and a missing file each end the call with only a status message.
        /// No alias is opened and any existing deck is left as it was.
        /// </summary>
        public void Load(string player, Song song)
        {
            if (song == null || string.IsNullOrWhiteSpace(song.FileName))
            {
                this.Status = "No audio file selected for deck " + player + ".";
                return;
            }

            if (!File.Exists(song.FileName))
            {
                this.Status = "File not found: " + song.FileName;
                return;
            }

            // Releases any earlier file or stream on this deck first, because the alias below is
            // built from the player name alone and is reused on every load.
            this.Close(player);

            // A slash is not kept in the alias. Example: "A/B" becomes "nortarex_A_B".
            string alias = "nortarex_" + player.Replace("/", "_");
            // The file name is put in quotes so that paths with spaces reach MCI as a single
            // argument.
            string command = "open \"" + song.FileName + "\" alias " + alias;
            int result = mciSendString(command, null, 0, IntPtr.Zero);

            if (result != 0)
            {
                this.Status = "Could not load audio file. Error " + result + ": " + song.FileName;
                return;
            }

            // Makes the status length and position values, and the from and to values in Play and
            // Seek, count in milliseconds. Its result is not checked.
            mciSendString("set " + alias + " time format milliseconds", null, 0, IntPtr.Zero);
            this.deckAliases[player] = alias;
            this.loadedSongs[player] = song;
            this.Status = "Loaded deck " + player + ": " + song.Artist + " - " + song.Title;
        }

        /// <summary>
        /// Tries each back end in turn: the helper (for BROADCAST only), then Windows Media Player
        /// COM, then MCI as mpegvideo, then MCI with no device type. The first one that succeeds
        /// wins.
        /// </summary>
        public void LoadStream(string player, string streamUrl, string streamName)
        {
            if (string.IsNullOrWhiteSpace(streamUrl))
            {
                this.Status = "No broadcast stream URL configured.";
                return;
            }

            this.Close(player);

            // If the helper fails here, loading goes on to the COM and MCI paths below for
            // BROADCAST as well.
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.TryLoadStreamWithHelper(streamUrl, streamName))
            {
                this.Status = "Loaded broadcast hot standby stream: " + streamName;
                return;
            }

            if (this.TryLoadStreamWithWindowsMediaPlayer(player, streamUrl, streamName))
            {
                this.Status = "Loaded broadcast stream: " + streamName;
                return;
            }

            string alias = "nortarex_" + player.Replace("/", "_");
            // The same alias scheme as Load, so a stream opened through MCI is handled like a file
            // deck by Play, Pause, Seek and GetMode.
            string command = "open \"" + streamUrl + "\" type mpegvideo alias " + alias;
            int result = mciSendString(command, null, 0, IntPtr.Zero);

            // A second attempt without "type mpegvideo" lets MCI choose the device itself.
            if (result != 0)
            {
                command = "open \"" + streamUrl + "\" alias " + alias;
                result = mciSendString(command, null, 0, IntPtr.Zero);
            }

            if (result != 0)
            {
                this.Status = "Could not open broadcast stream. Error " + result + ": " + streamUrl;
                return;
            }

            this.deckAliases[player] = alias;
            this.loadedSongs[player] = new Song
            {
                Artist = "Broadcast",
                Title = streamName,
                FileName = streamUrl
            };
            this.Status = "Loaded broadcast stream: " + streamName;
        }

        /// <summary>
        /// Routes to the first match among the running BROADCAST helper, a COM stream, and an MCI
        /// alias. A deck with none of these only gets a status message.
        /// </summary>
        public void Play(string player)
        {
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.broadcastHelper != null && this.broadcastHelper.IsLoaded)
            {
                // Uses the volume last stored by SetVolume. A value of 0 keeps the stream loaded
                // but in standby.
                if (this.broadcastHelperVolume <= 0)
                {
                    this.broadcastHelper.Standby();
                }
                else
                {
                    this.broadcastHelper.Live(this.broadcastHelperVolume);
                }
                this.Status = "Broadcast hot standby stream active.";
                return;
            }

            object streamControl;
            // For a COM stream, the volume set by TryLoadStreamWithWindowsMediaPlayer is 0, so
            // playback is silent until SetVolume raises it.
            if (this.streamControls.TryGetValue(player, out streamControl))
            {
                bool played = InvokeComMethod(streamControl, "play");
                this.Status = played ? "Playing broadcast stream." : "Could not play broadcast stream.";
                return;
            }

            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                this.Status = "Deck " + player + " is empty. Load a song first.";
                return;
            }

            Song song;
            this.loadedSongs.TryGetValue(player, out song);
            // Both cue values are worked out again on each call, and the cue end also queries the
            // MCI length.
            int cueStart = GetSafeCueStart(song);
            int cueEnd = this.GetSafeCueEnd(player, song);

            string command = "play " + alias;
            // With a positive cue start, every Play sends "from", so playback begins at the cue
            // start whatever the current position is. Example: start 5000 and end 181500 give
            // "play nortarex_A from 5000 to 181500".
            if (cueStart > 0 && cueEnd > cueStart)
            {
                command += " from " + cueStart + " to " + cueEnd;
            }
            else if (cueEnd > 0)
            {
                // With no cue start, playback goes on from the current position and stops at the
                // cue end or at the length.
                command += " to " + cueEnd;
            }

            int result = mciSendString(command, null, 0, IntPtr.Zero);
            this.Status = result == 0 ? "Playing deck " + player + "." : "Could not play deck " + player + ". Error " + result + ".";
        }

        /// <summary>
        /// The input is on a 0..1000 scale. Each back end converts it to its own range, and no back
        /// end changes Status.
        /// </summary>
        public void SetVolume(string player, int volume)
        {
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.broadcastHelper != null && this.broadcastHelper.IsLoaded)
            {
                // The deck scale is 0..1000 and the helper scale is 0..100. Example: 750 becomes
                // 75. Integer division turns 1..9 into 0, which is standby here as it is in Play.
                this.broadcastHelperVolume = Math.Max(0, Math.Min(100, volume / 10));
                if (this.broadcastHelperVolume <= 0)
                {
                    this.broadcastHelper.Standby();
                }
                else
                {
                    this.broadcastHelper.Live(this.broadcastHelperVolume);
                }
                return;
            }

            object streamSettings;
            if (this.streamSettings.TryGetValue(player, out streamSettings))
            {
                // A zero or negative volume sets COM volume 0 but leaves mute off, as
                // TryLoadStreamWithWindowsMediaPlayer does at load.
                if (volume <= 0)
                {
                    SetComProperty(streamSettings, "mute", false);
                    SetComProperty(streamSettings, "volume", 0);
                }
                else
                {
                    // Unlike the helper path, a small positive input still counts as audible here.
                    // Example: 5 becomes 5 / 10 = 0, which is raised to 1.
                    int streamVolume = Math.Max(1, Math.Min(100, volume / 10));
                    SetComProperty(streamSettings, "volume", streamVolume);
                    SetComProperty(streamSettings, "mute", false);
                }
                return;
            }

            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                return;
            }

            // An MCI deck takes the value directly, clamped to 0..1000. Example: 1200 is sent as
            // 1000.
            int safeVolume = Math.Max(0, Math.Min(1000, volume));
            mciSendString("setaudio " + alias + " volume to " + safeVolume, null, 0, IntPtr.Zero);
        }

        public void Pause(string player)
        {
            // For the helper, pausing means standby with the stored volume cleared, the same as
            // Stop.
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.broadcastHelper != null && this.broadcastHelper.IsLoaded)
            {
                this.broadcastHelper.Standby();
                this.broadcastHelperVolume = 0;
                this.Status = "Broadcast hot standby stream muted.";
                return;
            }

            object streamControl;
            if (this.streamControls.TryGetValue(player, out streamControl))
            {
                bool paused = InvokeComMethod(streamControl, "pause");
                this.Status = paused ? "Paused broadcast stream." : "Could not pause broadcast stream.";
                return;
            }

            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                this.Status = "Deck " + player + " is empty.";
                return;
            }

            int result = mciSendString("pause " + alias, null, 0, IntPtr.Zero);
            this.Status = result == 0 ? "Paused deck " + player + "." : "Could not pause deck " + player + ". Error " + result + ".";
        }

        /// <summary>
        /// Stream players in the COM maps are refused. Positions on MCI decks are in milliseconds
        /// and clamped to between 0 and the cue end.
        /// </summary>
        public void Seek(string player, int milliseconds)
        {
            if (this.streamPlayers.ContainsKey(player))
            {
                this.Status = "Seek is not available for broadcast streams.";
                return;
            }

            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                this.Status = "Deck " + player + " is empty.";
                return;
            }

            Song song;
            this.loadedSongs.TryGetValue(player, out song);
            // Example: with cue end 181500, a request for 190000 becomes 181500 and a request for
            // -200 becomes 0.
            int cueEnd = this.GetSafeCueEnd(player, song);
            int safePosition = Math.Max(0, milliseconds);
            if (cueEnd > 0)
            {
                safePosition = Math.Min(safePosition, cueEnd);
            }

            // Playback is stopped, moved and restarted, and only the final command's result
            // decides the status message.
            bool wasPlaying = this.IsPlaying(player);
            string command;
            if (wasPlaying)
            {
                mciSendString("stop " + alias, null, 0, IntPtr.Zero);
                mciSendString("seek " + alias + " to " + safePosition, null, 0, IntPtr.Zero);
                command = "play " + alias;
                // When the new position equals the cue end, "to" is left out, so the deck plays on
                // from there with no end limit.
                if (cueEnd > safePosition)
                {
                    command += " to " + cueEnd;
                }
            }
            else
            {
                // A deck that is not playing is only moved. Nothing starts playing.
                command = "seek " + alias + " to " + safePosition;
            }

            int result = mciSendString(command, null, 0, IntPtr.Zero);
            this.Status = result == 0 ? "Deck " + player + " moved to " + safePosition + " ms." : "Could not seek deck " + player + ". Error " + result + ".";
        }

        /// <summary>
        /// A stream player is checked before the BROADCAST helper here, which is the reverse of the
        /// order used in Play and Pause.
        /// </summary>
        public void Stop(string player)
        {
            // This comparison is exact and case-sensitive, unlike the dictionary lookups. "A/B"
            // stops both decks by calling this method again for each one.
            if (player == "A/B")
            {
                this.Stop("A");
                this.Stop("B");
                this.Status = "Stopped all decks.";
                return;
            }

            object streamControl;
            if (this.streamControls.TryGetValue(player, out streamControl))
            {
                InvokeComMethod(streamControl, "stop");
                this.Status = "Stopped broadcast stream.";
                return;
            }

            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.broadcastHelper != null && this.broadcastHelper.IsLoaded)
            {
                this.broadcastHelper.Standby();
                this.broadcastHelperVolume = 0;
                this.Status = "Broadcast hot standby stream muted.";
                return;
            }

            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                this.Status = "Deck " + player + " is empty.";
                return;
            }

            mciSendString("stop " + alias, null, 0, IntPtr.Zero);
            // Moving back to the start means a later Play with no cue start begins from the top of
            // the file.
            mciSendString("seek " + alias + " to start", null, 0, IntPtr.Zero);
            this.Status = "Stopped deck " + player + ".";
        }

        /// <summary>
        /// Only updates Status. No deck is changed.
        /// </summary>
        public void Next()
        {
            this.Status = "Advanced to next playlist item.";
        }

        /// <summary>
        /// Returns 0 for a player with no MCI alias, including helper and COM streams, and also on
        /// an MCI error or a non-numeric reply.
        /// </summary>
        public int GetLengthMilliseconds(string player)
        {
            return this.GetStatusInt(player, "length");
        }

        public int GetPositionMilliseconds(string player)
        {
            return this.GetStatusInt(player, "position");
        }

        /// <summary>
        /// Returns 0 when no song is loaded or when the cue start is negative.
        /// </summary>
        public int GetPlaybackStartMilliseconds(string player)
        {
            Song song;
            this.loadedSongs.TryGetValue(player, out song);
            return GetSafeCueStart(song);
        }

        public int GetPlaybackEndMilliseconds(string player)
        {
            Song song;
            this.loadedSongs.TryGetValue(player, out song);
            return this.GetSafeCueEnd(player, song);
        }

        /// <summary>
        /// Example: start 5000 and end 181500 give 176500. An end below the start gives 0.
        /// </summary>
        public int GetEffectiveLengthMilliseconds(string player)
        {
            int start = this.GetPlaybackStartMilliseconds(player);
            int end = this.GetPlaybackEndMilliseconds(player);
            return Math.Max(0, end - start);
        }

        /// <summary>
        /// Example: position 20000 and start 5000 give 15000. A position of 3000, before the start,
        /// gives 0.
        /// </summary>
        public int GetEffectivePositionMilliseconds(string player)
        {
            int position = this.GetPositionMilliseconds(player);
            int start = this.GetPlaybackStartMilliseconds(player);
            return Math.Max(0, position - start);
        }

        /// <summary>
        /// Returns one of: the helper's mode text, a word mapped from the COM playState, the raw
        /// MCI mode text, "empty" for an unknown player, or "error" when the MCI status call fails.
        /// </summary>
        public string GetMode(string player)
        {
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.broadcastHelper != null && this.broadcastHelper.IsLoaded)
            {
                return this.broadcastHelper.GetMode();
            }

            object streamPlayer;
            if (this.streamPlayers.TryGetValue(player, out streamPlayer))
            {
                // A state of 0 is also what GetComIntProperty returns on failure. Zero and any
                // state not listed below end as "stream".
                int state = GetComIntProperty(streamPlayer, "playState");
                if (state == 3)
                {
                    return "playing";
                }

                if (state == 6 || state == 9)
                {
                    return "buffering";
                }

                if (state == 2)
                {
                    return "paused";
                }

                if (state == 1 || state == 8 || state == 10)
                {
                    return "stopped";
                }

                return "stream";
            }

            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                return "empty";
            }

            // A 64-character buffer receives the MCI reply. Its capacity is passed as the length
            // limit.
            StringBuilder returnValue = new StringBuilder(64);
            int result = mciSendString("status " + alias + " mode", returnValue, returnValue.Capacity, IntPtr.Zero);

            if (result != 0)
            {
                return "error";
            }

            return returnValue.ToString();
        }

        /// <summary>
        /// Any back end counts only when its mode text is "playing", ignoring case. A helper whose
        /// status file lacks that word reports false.
        /// </summary>
        public bool IsPlaying(string player)
        {
            string mode = this.GetMode(player);
            return string.Equals(mode, "playing", StringComparison.OrdinalIgnoreCase);
        }

        public void CloseAll()
        {
            // The keys are copied because Close removes entries from the maps while the loop runs.
            // MCI aliases, Windows Media Player streams and the BROADCAST helper are all visited.
            foreach (string player in this.deckAliases.Keys.Concat(this.streamPlayers.Keys).Concat(new[] { "BROADCAST" }).ToList())
            {
                this.Close(player);
            }
        }

        /// <summary>
        /// Public entry point to Close. Close also runs on its own at the start of Load and
        /// LoadStream.
        /// </summary>
        public void ClosePlayer(string player)
        {
            this.Close(player);
        }

        /// <summary>
        /// The three blocks below are independent, so one call releases the helper, the COM objects
        /// and the MCI alias for that name, whichever of them exist.
        /// </summary>
        private void Close(string player)
        {
            // The helper is disposed only for the BROADCAST name, even if IsLoaded is already
            // false.
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && this.broadcastHelper != null)
            {
                this.broadcastHelper.Dispose();
                this.broadcastHelper = null;
                this.broadcastHelperVolume = 0;
                this.loadedSongs.Remove(player);
            }

            object streamPlayer;
            if (this.streamPlayers.TryGetValue(player, out streamPlayer))
            {
                object streamControl;
                if (this.streamControls.TryGetValue(player, out streamControl))
                {
                    InvokeComMethod(streamControl, "stop");
                }

                // Clearing the URL before the COM objects are released detaches the player from
                // the stream. The release calls accept null when a map had no entry.
                SetComProperty(streamPlayer, "URL", string.Empty);
                object streamSettings;
                this.streamSettings.TryGetValue(player, out streamSettings);

                ReleaseComObject(streamControl);
                ReleaseComObject(streamSettings);
                ReleaseComObject(streamPlayer);
                this.streamControls.Remove(player);
                this.streamSettings.Remove(player);
                this.streamPlayers.Remove(player);
                this.loadedSongs.Remove(player);
            }

            string alias;
            // The MCI device is stopped, then closed, so the alias is free for the next Load or
            // LoadStream.
            if (this.deckAliases.TryGetValue(player, out alias))
            {
                mciSendString("stop " + alias, null, 0, IntPtr.Zero);
                mciSendString("close " + alias, null, 0, IntPtr.Zero);
                this.deckAliases.Remove(player);
                this.loadedSongs.Remove(player);
            }
        }

        /// <summary>
        /// Sends "status &lt;alias&gt; &lt;statusName&gt;" and parses the reply as an integer.
        /// Values are in milliseconds because of the time format set when the deck was loaded.
        /// </summary>
        private int GetStatusInt(string player, string statusName)
        {
            string alias;
            if (!this.deckAliases.TryGetValue(player, out alias))
            {
                return 0;
            }

            StringBuilder returnValue = new StringBuilder(64);
            int result = mciSendString("status " + alias + " " + statusName, returnValue, returnValue.Capacity, IntPtr.Zero);

            int value;
            if (result != 0 || !int.TryParse(returnValue.ToString(), out value))
            {
                return 0;
            }

            return value;
        }

        private bool TryLoadStreamWithWindowsMediaPlayer(string player, string streamUrl, string streamName)
        {
            object streamPlayer = null;
            object streamControl = null;
            object streamSettings = null;

            try
            {
                // Returns null when the ProgID is not registered. The method then reports false
                // and LoadStream goes on to MCI.
                Type playerType = Type.GetTypeFromProgID("WMPlayer.OCX");
                if (playerType == null)
                {
                    return false;
                }

                streamPlayer = Activator.CreateInstance(playerType);
                streamSettings = GetComProperty(streamPlayer, "settings");
                streamControl = GetComProperty(streamPlayer, "controls");

                // With autoStart off, setting the URL below does not start playback. Play does
                // that later through the controls object.
                if (streamSettings != null)
                {
                    SetComProperty(streamSettings, "autoStart", false);
                    SetComProperty(streamSettings, "mute", false);
                    SetComProperty(streamSettings, "volume", 0);
                }

                // The maps are filled only after the URL is set, so a failure before this point
                // leaves them untouched.
                SetComProperty(streamPlayer, "URL", streamUrl);
                this.streamPlayers[player] = streamPlayer;
                this.streamControls[player] = streamControl;
                this.streamSettings[player] = streamSettings;
                this.loadedSongs[player] = new Song
                {
                    Artist = "Broadcast",
                    Title = streamName,
                    FileName = streamUrl
                };
                return true;
            }
            catch
            {
                // Releases any COM objects already created, so a partial load leaves nothing
                // behind.
                ReleaseComObject(streamControl);
                ReleaseComObject(streamSettings);
                ReleaseComObject(streamPlayer);
                return false;
            }
        }

        /// <summary>
        /// The helper is started, given the stream, and put into standby at volume 0. BROADCAST is
        /// then recorded as loaded with a made-up song.
        /// </summary>
        private bool TryLoadStreamWithHelper(string streamUrl, string streamName)
        {
            try
            {
                string helperPath = GetBroadcastHelperRuntimePath();
                if (!EnsureBroadcastHelperExecutable(helperPath))
                {
                    return false;
                }

                // The constructor starts the helper process immediately. If the start fails, the
                // exception goes to the catch below.
                this.broadcastHelper = new BroadcastHelperClient(helperPath);
                this.broadcastHelper.Load(streamUrl, streamName);
                this.broadcastHelper.Standby();
                this.broadcastHelperVolume = 0;
                this.loadedSongs["BROADCAST"] = new Song
                {
                    Artist = "Broadcast",
                    Title = streamName,
                    FileName = streamUrl
                };
                return true;
            }
            catch
            {
                // Disposes a helper that started but whose Load or Standby call threw, so that
                // IsLoaded stays false.
                if (this.broadcastHelper != null)
                {
                    this.broadcastHelper.Dispose();
                    this.broadcastHelper = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Each process gets its own folder. Example: process id 4120 gives
        /// ...\VelveRio\Runtime\4120\BroadcastHotStandbyHelper.exe under the local application data
        /// folder, or under the temp folder when that folder is blank.
        /// </summary>
        private static string GetBroadcastHelperRuntimePath()
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                baseDir = Path.GetTempPath();
            }

            string runtimeDir = Path.Combine(baseDir, "VelveRio", "Runtime", Process.GetCurrentProcess().Id.ToString());
            // Creates the folder if it is missing, so the copy in EnsureBroadcastHelperExecutable
            // can write the file.
            Directory.CreateDirectory(runtimeDir);
            return Path.Combine(runtimeDir, "BroadcastHotStandbyHelper.exe");
        }

        /// <summary>
        /// Copies the embedded helper to helperPath when needed. Whether or not a copy happens, the
        /// result is whether a file now exists there.
        /// </summary>
        private static bool EnsureBroadcastHelperExecutable(string helperPath)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = null;
                string[] names = assembly.GetManifestResourceNames();
                // Takes the first resource whose name ends with the helper's file name. Any
                // namespace prefix is allowed.
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith(".BroadcastHotStandbyHelper.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = names[i];
                        break;
                    }
                }

                // With no embedded copy, a helper already on disk is still accepted.
                if (resourceName == null)
                {
                    return File.Exists(helperPath);
                }

                using (Stream source = assembly.GetManifestResourceStream(resourceName))
                {
                    if (source == null)
                    {
                        return File.Exists(helperPath);
                    }

                    bool shouldWrite = true;
                    if (File.Exists(helperPath))
                    {
                        FileInfo existing = new FileInfo(helperPath);
                        // Only the file sizes are compared. A file of equal size is kept as it is.
                        shouldWrite = existing.Length != source.Length;
                    }

                    if (shouldWrite)
                    {
                        // The write starts from the beginning of the resource, and FileMode.Create
                        // truncates any old file first.
                        source.Position = 0;
                        using (FileStream target = new FileStream(helperPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            source.CopyTo(target);
                        }
                    }
                }

                return File.Exists(helperPath);
            }
            catch
            {
                // Any failure, for example when the file cannot be opened for writing, still
                // counts as success if a file is present.
                return File.Exists(helperPath);
            }
        }

        /// <summary>
        /// Reads a property by name through late binding. Exceptions are not caught, so callers
        /// handle them.
        /// </summary>
        private static object GetComProperty(object target, string propertyName)
        {
            if (target == null)
            {
                return null;
            }
            return target.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>
        /// Sets a property by name. It returns false for a null target or any exception, and no
        /// caller checks the result.
        /// </summary>
        private static bool SetComProperty(object target, string propertyName, object value)
        {
            if (target == null)
            {
                return false;
            }

            try
            {
                target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, new object[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls a parameterless method by name. It returns false for a null target or when the
        /// call throws.
        /// </summary>
        private static bool InvokeComMethod(object target, string methodName)
        {
            if (target == null)
            {
                return false;
            }

            try
            {
                target.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, target, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 on a null target, a null value, or a failed conversion, so callers cannot tell
        /// 0 apart from failure.
        /// </summary>
        private static int GetComIntProperty(object target, string propertyName)
        {
            try
            {
                object value = GetComProperty(target, propertyName);
                if (value == null)
                {
                    return 0;
                }
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Releases all references the runtime holds for the object. It ignores null, objects that
        /// are not COM objects, and any error.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            try
            {
                if (value != null && Marshal.IsComObject(value))
                {
                    Marshal.FinalReleaseComObject(value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing song or a negative cue start gives 0, which Play treats as "no cue start".
        /// </summary>
        private static int GetSafeCueStart(Song song)
        {
            if (song == null || song.CueStartMilliseconds < 0)
            {
                return 0;
            }
            return song.CueStartMilliseconds;
        }

        /// <summary>
        /// When no positive cue end is set, the MCI length is used, which is 0 for streams without
        /// an alias. Without a known length the raw cue end is used as it is.
        /// </summary>
        private int GetSafeCueEnd(string player, Song song)
        {
            int length = this.GetLengthMilliseconds(player);
            if (song == null || song.CueEndMilliseconds <= 0)
            {
                return length;
            }
            if (length <= 0)
            {
                return song.CueEndMilliseconds;
            }
            // The padded cue end is capped at the real length, as in the example beside the
            // constant.
            return Math.Min(length, song.CueEndMilliseconds + CuePlaybackEndSafetyMilliseconds);
        }

        /// <summary>
        /// Controls the helper process with one text command per line written to its standard
        /// input. Its state is read back from a status file in the helper's folder.
        /// </summary>
        private sealed class BroadcastHelperClient : IDisposable
        {
            private readonly string helperPath;
            private readonly string statusPath;
            private Process process;
            private StreamWriter input;

            public BroadcastHelperClient(string helperPath)
            {
                this.helperPath = helperPath;
                // The status file sits next to the executable. If the path has no directory part,
                // the application base folder is used instead.
                this.statusPath = Path.Combine(Path.GetDirectoryName(helperPath) ?? AppDomain.CurrentDomain.BaseDirectory, "BroadcastHotStandby.status");
                this.Start();
            }

            /// <summary>
            /// True only while a started process has not exited. It says nothing about whether LOAD
            /// succeeded.
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    return this.process != null && !this.process.HasExited;
                }
            }

            /// <summary>
            /// Both arguments are Base64-encoded, so spaces in the URL or the name cannot break the
            /// command into extra fields.
            /// </summary>
            public void Load(string streamUrl, string streamName)
            {
                this.EnsureRunning();
                this.Send("LOAD " + Encode(streamUrl) + " " + Encode(streamName));
            }

            public void Standby()
            {
                this.EnsureRunning();
                this.Send("STANDBY");
            }

            /// <summary>
            /// The value sent is clamped to 1..100. Example: 0 is sent as "LIVE 1", which is why
            /// callers choose Standby for 0 themselves.
            /// </summary>
            public void Live(int volume)
            {
                this.EnsureRunning();
                this.Send("LIVE " + Math.Max(1, Math.Min(100, volume)).ToString());
            }

            /// <summary>
            /// Returns "empty" when the process is not running. It returns "stream" when the file
            /// is missing, has no mode line, has a blank value, or cannot be read. Otherwise it
            /// returns the first "mode=" value, trimmed, for example "playing".
            /// </summary>
            public string GetMode()
            {
                if (!this.IsLoaded)
                {
                    return "empty";
                }

                try
                {
                    if (!File.Exists(this.statusPath))
                    {
                        return "stream";
                    }

                    string[] lines = File.ReadAllLines(this.statusPath);
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("mode=", StringComparison.OrdinalIgnoreCase))
                        {
                            string mode = line.Substring(5).Trim();
                            return string.IsNullOrWhiteSpace(mode) ? "stream" : mode;
                        }
                    }
                }
                catch
                {
                }

                return "stream";
            }

            /// <summary>
            /// Each step has its own try block so that one failure does not skip the later cleanup.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    this.Send("EXIT");
                }
                catch
                {
                }

                try
                {
                    if (this.process != null && !this.process.HasExited)
                    {
                        // Gives the helper up to 700 ms to act on EXIT before the handles are
                        // released.
                        this.process.WaitForExit(700);
                    }
                }
                catch
                {
                }

                try
                {
                    if (this.input != null)
                    {
                        this.input.Dispose();
                    }
                }
                catch
                {
                }

                try
                {
                    if (this.process != null)
                    {
                        this.process.Dispose();
                    }
                }
                catch
                {
                }

                this.input = null;
                this.process = null;
            }

            /// <summary>
            /// Restarts the process if it exited or has no input pipe. A restart sends nothing by
            /// itself, so only the command that triggered it reaches the new process.
            /// </summary>
            private void EnsureRunning()
            {
                if (this.IsLoaded && this.input != null)
                {
                    return;
                }

                this.Start();
            }

            /// <summary>
            /// Standard input is redirected so Send can write commands. No window is shown.
            /// </summary>
            private void Start()
            {
                // Releases the handles of any earlier process before they are replaced.
                this.DisposeDeadProcess();

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = this.helperPath;
                psi.WorkingDirectory = Path.GetDirectoryName(this.helperPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Process.Start can return null, and then input stays null and Send does nothing.
                this.process = Process.Start(psi);
                this.input = this.process == null ? null : this.process.StandardInput;
            }

            private void DisposeDeadProcess()
            {
                try
                {
                    if (this.input != null)
                    {
                        this.input.Dispose();
                    }
                }
                catch
                {
                }

                try
                {
                    if (this.process != null)
                    {
                        this.process.Dispose();
                    }
                }
                catch
                {
                }

                this.input = null;
                this.process = null;
            }

            /// <summary>
            /// Writes one command line and flushes it so the helper gets it right away.
            /// </summary>
            private void Send(string command)
            {
                if (this.input == null)
                {
                    return;
                }

                this.input.WriteLine(command);
                this.input.Flush();
            }

            /// <summary>
            /// Encodes UTF-8 text as Base64, with null treated as empty. Example: "ab" becomes
            /// "YWI=".
            /// </summary>
            private static string Encode(string value)
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
            }
        }
    }

    /// <summary>
    /// Holds an output device's id and display name.
    /// </summary>
    public sealed class MonitorAudioDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// A blank name is shown as "Windows Default".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(this.Name))
            {
                return this.Name;
            }
            return "Windows Default";
        }
    }
}
