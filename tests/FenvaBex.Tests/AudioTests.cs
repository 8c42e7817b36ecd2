/*
 * Drives AudioEngine decks and MainForm's Auto DJ and monitor preview on generated WAV tones,
 * checking status strings, modes and millisecond positions. Timing checks sleep the test thread
 * and accept a range that is wide enough for scheduling delays. MainForm's private fields are read
 * by name through Priv.Get, and its private methods are invoked through Priv.Call. Every test
 * releases its players in a finally block with CloseAll or ShutdownAudioForExit, so a failed
 * assertion does not leave decks open for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Models;
using Xunit;

namespace FenvaBex.Tests
{
    /// <summary>
    /// AudioEngine and MainForm playing through the winmm stand-in (stubs/winmm), which keeps time
    /// without sound.
    /// </summary>
    public class AudioTests
    {
        /// <summary>
        /// Lets the Auto DJ test read a deck's volume straight from the player instead of through
        /// AudioEngine.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        /// <summary>
        /// Writes a tone WAV of the given length into the folder and uses the returned path as
        /// FileName. Artist and title are built from the name, so a name of "cue" gives the status
        /// text "Artist cue - Title cue".
        /// </summary>
        private static Song ToneSong(string folder, string name, double seconds)
        {
            return new Song { Artist = "Artist " + name, Title = "Title " + name, Category = "Pop", FileName = Wav.Write(Path.Combine(folder, name + ".wav"), 0, seconds, 0) };
        }

        [Fact]
        public void DeckPlaysFromTheCueStartAndStopsAtThePaddedCueEnd()
        {
            AudioEngine audio = new AudioEngine();
            try
            {
                Song song = ToneSong(App.NewFolder(), "cue", 3);
                // A cue end of 200 ms is played 1500 ms further, to 1700 of the file's 3000.
                song.CueStartMilliseconds = 500;
                song.CueEndMilliseconds = 200;
                audio.Load("A", song);
                Assert.Equal("Loaded deck A: Artist cue - Title cue", audio.Status);
                Assert.Equal(3000, audio.GetLengthMilliseconds("A"));
                // The length still reports the whole 3000 ms file: neither the cue start nor the
                // cue end shortens it.
                Assert.Equal(1700, audio.GetPlaybackEndMilliseconds("A"));

                audio.Play("A");
                Assert.Equal("Playing deck A.", audio.Status);
                // Play starts at the 500 ms cue start, so after about 300 ms the raw position is
                // near 800. The effective position subtracts the cue start, 800 - 500 = 300, which
                // explains the two ranges.
                Thread.Sleep(300);
                Assert.True(audio.IsPlaying("A"));
                Assert.InRange(audio.GetPositionMilliseconds("A"), 750, 1100);
                Assert.InRange(audio.GetEffectivePositionMilliseconds("A"), 250, 600);

                // About 1400 ms have now passed, more than the 1200 ms from 500 to 1700. The deck
                // has therefore stopped by itself and rests exactly at the padded end instead of
                // running on to 3000.
                Thread.Sleep(1100);
                Assert.Equal("stopped", audio.GetMode("A"));
                Assert.Equal(1700, audio.GetPositionMilliseconds("A"));
            }
            finally
            {
                audio.CloseAll();
            }
        }

        [Fact]
        public void PauseHoldsThePositionPlayResumesSeekMovesAndStopRewinds()
        {
            AudioEngine audio = new AudioEngine();
            try
            {
                // With no cue start, playback begins at 0, so roughly 200 ms have played when
                // Pause is called.
                audio.Load("B", ToneSong(App.NewFolder(), "deck", 3));
                audio.Play("B");
                Thread.Sleep(200);
                audio.Pause("B");
                Assert.Equal("Paused deck B.", audio.Status);
                Assert.Equal("paused", audio.GetMode("B"));
                int held = audio.GetPositionMilliseconds("B");
                Assert.InRange(held, 150, 500);
                Thread.Sleep(200);
                // A paused position must not advance while time passes.
                Assert.Equal(held, audio.GetPositionMilliseconds("B"));

                // Without a cue start Play goes on from the held position.
                audio.Play("B");
                Assert.True(audio.IsPlaying("B"));
                Assert.InRange(audio.GetPositionMilliseconds("B"), held, held + 150);

                // Seek on a playing deck keeps it playing from the new point.
                audio.Seek("B", 2000);
                Assert.Equal("Deck B moved to 2000 ms.", audio.Status);
                Assert.True(audio.IsPlaying("B"));
                Assert.InRange(audio.GetPositionMilliseconds("B"), 2000, 2150);

                audio.Stop("B");
                Assert.Equal("Stopped deck B.", audio.Status);
                Assert.False(audio.IsPlaying("B"));
                // Stop rewinds to 0, not to the earlier paused or sought position.
                Assert.Equal(0, audio.GetPositionMilliseconds("B"));

                // A paused deck is only moved and stays paused there.
                audio.Play("B");
                audio.Pause("B");
                audio.Seek("B", 2500);
                Assert.False(audio.IsPlaying("B"));
                // Exactly 2500, because a paused deck does not move after the seek.
                Assert.Equal(2500, audio.GetPositionMilliseconds("B"));
            }
            finally
            {
                audio.CloseAll();
            }
        }

        [Fact]
        public void FilesThePlayerCannotOpenAreRefusedAndLeaveTheDeckEmpty()
        {
            AudioEngine audio = new AudioEngine();
            try
            {
                string folder = App.NewFolder();
                audio.Load("A", ToneSong(folder, "earlier", 1));
                string broken = Path.Combine(folder, "broken.wav");
                File.WriteAllText(broken, "not audio");

                // The earlier tone is loaded first, so this shows that a failed load also clears
                // the deck instead of keeping the previous song.
                audio.Load("A", new Song { Artist = "Broken", Title = "File", FileName = broken });
                Assert.Equal("Could not load audio file. Error 296: " + broken, audio.Status);
                audio.Play("A");
                Assert.Equal("Deck A is empty. Load a song first.", audio.Status);
                Assert.Equal("empty", audio.GetMode("A"));

                // A file that does not exist gets its own message, which starts with "File not
                // found: ".
                audio.Load("A", new Song { FileName = Path.Combine(folder, "missing.wav") });
                Assert.StartsWith("File not found: ", audio.Status);

                // A stream that cannot be opened reports its own message, with the error number
                // and the address it tried.
                audio.LoadStream("STREAM", "http://radio.invalid/live", "Live");
                Assert.Equal("Could not open broadcast stream. Error 275: http://radio.invalid/live", audio.Status);
            }
            finally
            {
                audio.CloseAll();
            }
        }

        [Fact]
        public void CloseAllEndsTheBroadcastHelperWithTheDecks()
        {
            // The helper program is not part of this build: a script in its place records what it
            // is sent.
            string runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveRio", "Runtime", Process.GetCurrentProcess().Id.ToString());
            string helper = Path.Combine(Directory.CreateDirectory(runtime).FullName, "BroadcastHotStandbyHelper.exe");
            string log = Path.Combine(App.NewFolder(), "helper.log");
            // The script appends each line it receives to the log and ends after EXIT. Because of
            // the shell line and chmod, this test needs a Unix-like host.
            File.WriteAllText(helper, "#!/bin/sh\nwhile read line; do echo \"$line\" >> '" + log + "'; [ \"$line\" = EXIT ] && exit; done\n");
            Process.Start("chmod", "+x " + helper).WaitForExit();
            AudioEngine audio = new AudioEngine();
            try
            {
                audio.LoadStream("BROADCAST", "http://localhost/live", "Live");
                Assert.Equal("Loaded broadcast hot standby stream: Live", audio.Status);
                audio.Load("A", ToneSong(App.NewFolder(), "deck", 1));

                audio.CloseAll();
                Assert.Equal("empty", audio.GetMode("BROADCAST"));
                Assert.Equal("empty", audio.GetMode("A"));
                // The third logged line must be EXIT, so CloseAll sends it after the two earlier
                // lines. The contents of those two lines are not checked.
                Assert.Equal("EXIT", File.ReadAllLines(log)[2]);
            }
            finally
            {
                // The broadcast player is closed again and the per-process folder removed, even
                // when an assertion above has failed.
                audio.ClosePlayer("BROADCAST");
                Directory.Delete(runtime, true);
            }
        }

        [Fact]
        public void AutoDjCrossfadesFromDeckAToTheNextTrackOnDeckB()
        {
            string folder = App.NewFolder();
            using (MainForm form = App.CreateFresh())
            {
                try
                {
                    // Four 3 s tones go straight into the form's private song list, so no import
                    // is involved.
                    List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                    for (int i = 1; i <= 4; i++)
                    {
                        songs.Add(ToneSong(folder, i.ToString(), 3));
                    }
                    // A 0.5 s mix starts the next track 2.2 s before the end, 0.8 s into these.
                    Priv.Get<ComboBox>(form, "mixTimeBox").SelectedItem = "0.5 sec";
                    // Calls the Auto DJ handler as a button click would, with a null sender. It
                    // must start the first track on deck A.
                    Priv.Call(form, "AutoMode", null, EventArgs.Empty);

                    AudioEngine audio = Priv.Get<AudioEngine>(form, "audio");
                    Label status = Priv.Get<Label>(form, "status");
                    PlaylistTrack first = Priv.Get<PlaylistTrack>(form, "currentTrack");
                    Assert.Equal("A", Priv.Get<string>(form, "activeDeck"));
                    Assert.True(audio.IsPlaying("A"));
                    // The default safety limiter holds the deck on air at 950 of 1000.
                    StringBuilder volume = new StringBuilder(16);
                    // Queries the player alias nortarex_A directly to read the volume that the
                    // form set.
                    mciSendString("status nortarex_A volume", volume, volume.Capacity, IntPtr.Zero);
                    Assert.Equal("950", volume.ToString());
                    Assert.Equal("ON AIR: " + first.Artist + " - " + first.Title, status.Text);

                    bool bothPlayedInTheFade = false;
                    Stopwatch clock = Stopwatch.StartNew();
                    // Polls for up to 4 s until deck B is active and fading has ended. By the mix
                    // arithmetic above, the next track starts 0.8 s into the 3 s first track,
                    // which fits well within that time.
                    while (clock.ElapsedMilliseconds < 4000 && (Priv.Get<string>(form, "activeDeck") != "B" || Priv.Get<bool>(form, "fading")))
                    {
                        // Pumps the form's message queue so its timers run on this thread while
                        // the test waits.
                        Application.DoEvents();
                        // Records whether both decks were playing together during the fade, which
                        // is the proof that this was a crossfade and not a plain switch.
                        if (Priv.Get<bool>(form, "fading") && audio.IsPlaying("A") && audio.IsPlaying("B"))
                        {
                            bothPlayedInTheFade = true;
                        }
                        Thread.Sleep(10);
                    }

                    Assert.Equal("B", Priv.Get<string>(form, "activeDeck"));
                    Assert.True(bothPlayedInTheFade);
                    Assert.False(audio.IsPlaying("A"));
                    Assert.True(audio.IsPlaying("B"));
                    PlaylistTrack second = Priv.Get<PlaylistTrack>(form, "currentTrack");
                    Assert.NotEqual(first.FileName, second.FileName);
                    Assert.Equal("ON AIR: " + second.Artist + " - " + second.Title, status.Text);
                    // The track that left the air must be the first entry of history.
                    Assert.Equal(first.FileName, Priv.Get<List<PlaylistTrack>>(form, "history")[0].FileName);
                }
                finally
                {
                    // Shutdown runs before the form is disposed, so no deck keeps playing after
                    // the test.
                    Priv.Call(form, "ShutdownAudioForExit");
                }
            }
        }

        [Fact]
        public void MonitorPreviewsTheSelectedSongAndReplacesAnEarlierPreview()
        {
            string folder = App.NewFolder();
            using (MainForm form = App.CreateFresh())
            {
                try
                {
                    List<Song> songs = Priv.Get<List<Song>>(form, "songs");
                    songs.Add(ToneSong(folder, "one", 1));
                    songs.Add(ToneSong(folder, "two", 1));
                    // Builds the grid rows, and each row carries its Song in Tag.
                    Priv.Call(form, "RefreshLibrary");
                    DataGridView grid = Priv.Get<DataGridView>(form, "libraryGrid");
                    Label status = Priv.Get<Label>(form, "status");

                    // With nothing selected, the monitor only reports that a track must be
                    // selected.
                    grid.ClearSelection();
                    Priv.Call(form, "MonitorSelectedSong", null, EventArgs.Empty);
                    Assert.Equal("Select a track first for monitor", status.Text);

                    // The second pass starts a new preview while the first is still running. Its
                    // status must name the new song, each time with the " | Windows Default"
                    // suffix.
                    for (int row = 0; row < 2; row++)
                    {
                        grid.ClearSelection();
                        grid.Rows[row].Selected = true;
                        Song song = (Song)grid.Rows[row].Tag;
                        Priv.Call(form, "MonitorSelectedSong", null, EventArgs.Empty);
                        Assert.Equal("Monitor playing: " + song.Artist + " - " + song.Title + " | Windows Default", status.Text);
                    }
                }
                finally
                {
                    Priv.Call(form, "ShutdownAudioForExit");
                }
            }
        }
    }
}
