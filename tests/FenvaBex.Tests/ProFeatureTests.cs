/*
 * Checks the AutoCueService scan and several settings dialogs. The scan tests write WAV files,
 * some through Wav.Write and one byte by byte, and compare the cue points, length and levels Scan
 * reports; MainForm's ApplyAutoCueResult then copies a result into a Song. The dialog tests show
 * each form, press its buttons by caption through Ui.Click and read its results. The last test
 * checks that the audio settings entry in a fresh MainForm only shows a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Forms;
using FenvaBex.Models;
using FenvaBex.Services;
using Xunit;

namespace FenvaBex.Tests
{
    public class ProFeatureTests
    {
        [Fact]
        public void ScanFindsTheSilenceAroundAToneAndMainFormAppliesIt()
        {
            // Half a second of silence, 9 s of tone and half a second of silence: 10 s in all, as
            // asserted below.
            string path = Wav.Write(Path.Combine(App.NewFolder(), "tone.wav"), 0.5, 9, 0.5);
            AutoCueResult result = new AutoCueService().Scan(new Song { FileName = path });

            Assert.True(result.Success, result.Message);
            Assert.Equal(10000, result.TotalMilliseconds);
            // The cue points fall at the edges of the tone, with 2 or 3 ms of slack.
            Assert.InRange(result.CueStartMilliseconds, 500, 502);
            Assert.InRange(result.CueEndMilliseconds, 9497, 9500);
            Assert.Equal(result.CueEndMilliseconds - result.CueStartMilliseconds, result.EffectiveMilliseconds);
            // A sine of amplitude 0.5 has an RMS of 0.5 / sqrt(2).
            Assert.InRange(result.AverageRms, 0.35, 0.36);
            Assert.InRange(result.PeakLevel, 0.49, 0.5);

            using (MainForm form = App.CreateFresh())
            {
                Song song = new Song { FileName = path, Category = "Pop" };
                // SAFE_AUTO mode takes the cue points over; the length shown becomes 00:09, the
                // cued span of about 9 s rather than the 10 s file.
                Priv.Call(form, "ApplyAutoCueResult", song, result, "SAFE_AUTO");
                Assert.Equal(result.CueStartMilliseconds, song.CueStartMilliseconds);
                Assert.Equal(result.CueEndMilliseconds, song.CueEndMilliseconds);
                Assert.True(song.AutoCueScanned && song.AudioLevelScanned);
                Assert.Equal(result.Message, song.AutoCueStatus);
                Assert.Equal("00:09", song.Duration);
            }
        }

        [Fact]
        public void ScanTimesStereoFramesAndSkipsChunksBeforeTheData()
        {
            // 3 s of 16-bit stereo at 8000 Hz, after an odd-sized LIST chunk (padded to even);
            // only the right channel sounds, from 1 s to 2 s, as a square wave of 0.5.
            string path = Path.Combine(App.NewFolder(), "stereo.wav");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                int frames = 3 * 8000;
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF size: 4 for "WAVE", 24 for the fmt chunk with its header, 12 for the LIST
                // chunk padded to 4 bytes, 8 for the data header, then 4 bytes per stereo frame.
                writer.Write(4 + 24 + 12 + 8 + frames * 4);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                // Format 1 is PCM; two channels at 8000 Hz make 32000 bytes per second and 4-byte
                // frames of two 16-bit samples.
                writer.Write((short)1);
                writer.Write((short)2);
                writer.Write(8000);
                writer.Write(8000 * 4);
                writer.Write((short)4);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("LIST"));
                // The odd size 3 makes the scanner skip a pad byte to land on "data".
                writer.Write(3);
                writer.Write(new byte[] { 1, 2, 3, 0 });
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(frames * 4);
                for (int i = 0; i < frames; i++)
                {
                    writer.Write((short)0);
                    // Right sample only, ±16384 or half of full scale, for frames 8000 to 15999: 1
                    // s to 2 s at 8000 frames per second.
                    writer.Write((short)(i >= 8000 && i < 16000 ? (i % 2 == 0 ? 16384 : -16384) : 0));
                }
            }

            AutoCueResult result = new AutoCueService().Scan(new Song { FileName = path });

            Assert.True(result.Success, result.Message);
            // Times follow frames, not samples: 24000 frames at 8000 Hz are 3000 ms, where
            // counting both channels would double them.
            Assert.Equal(new[] { 3000, 1000, 2000, 1000 }, new[] { result.TotalMilliseconds, result.CueStartMilliseconds, result.CueEndMilliseconds, result.EffectiveMilliseconds });
            // The silent left channel halves the mean square: sqrt(0.25 / 2).
            Assert.Equal(Math.Sqrt(0.125), result.AverageRms, 3);
            Assert.Equal(0.5, result.PeakLevel, 3);
        }

        [Fact]
        public void ScanRefusesMissingOtherAndSilentFilesSayingWhy()
        {
            string folder = App.NewFolder();
            AutoCueService service = new AutoCueService();

            // A text file under an audio name has no RIFF header.
            string text = Path.Combine(folder, "song.mp3");
            File.WriteAllText(text, "ID3 this is not a wave file");
            string floatWave = Wav.Write(Path.Combine(folder, "float.wav"), 0, 1, 0);
            byte[] bytes = File.ReadAllBytes(floatWave);
            // Byte 20 is the format code of a standard header; 3 marks floating point, so the file
            // is no longer PCM.
            bytes[20] = 3;
            File.WriteAllBytes(floatWave, bytes);
            string silent = Wav.Write(Path.Combine(folder, "silent.wav"), 2, 0, 0);

            AutoCueResult missing = service.Scan(new Song { FileName = Path.Combine(folder, "gone.wav") });
            AutoCueResult other = service.Scan(new Song { FileName = text });
            AutoCueResult notPcm = service.Scan(new Song { FileName = floatWave });
            AutoCueResult quiet = service.Scan(new Song { FileName = silent });

            Assert.False(missing.Success || other.Success || notPcm.Success || quiet.Success);
            Assert.Contains("NOT FOUND", missing.Message);
            Assert.Contains("NOT A WAV", other.Message);
            Assert.Contains("NOT PCM", notPcm.Message);
            Assert.Contains("SILENCE", quiet.Message);
            // A silent file still reports its length, 2000 ms.
            Assert.Equal(2000, quiet.TotalMilliseconds);
        }

        [Fact]
        public void CategoryScheduleStartsFromTheDefaultRulesWhenThereAreNoneAndSavesTypedNotes()
        {
            // An empty rule list makes the form start from one default rule per category.
            using (CategoryScheduleForm form = new CategoryScheduleForm(new List<ScheduleRule>()))
            {
                form.Show();
                DataGridView grid = Priv.Get<DataGridView>(form, "grid");
                grid.CurrentCell = grid.Rows[0].Cells["Notes"];
                grid.BeginEdit(true);
                // The note is still in the editing control when SAVE is pressed, so SAVE has to
                // take the pending edit.
                grid.EditingControl.Text = "Morning show";
                Ui.Click(form, "SAVE");

                Assert.Equal("Morning show", form.Rules[0].Notes);

                // One rule per RadioCategories.All entry, in that order and in upper case, all
                // with the same numbers.
                Assert.Equal(RadioCategories.All.Select(category => category.ToUpperInvariant()), form.Rules.Select(rule => rule.Category));
                Assert.All(form.Rules, rule => Assert.Equal(
                    new[] { 1, 1, 120, 60, 1, 0, 0, 50 },
                    new[] { rule.PlayNumber, rule.RepeatAfterPlayCount, rule.RepeatAfterSeconds, rule.MinutesBeforeRepeat, rule.JaduPlayNumber, rule.JaduRepeatAfterPlayCount, rule.JaduRepeatAfterSeconds, rule.Priority }));
            }
        }

        [Fact]
        public void CreateProgramChoosesTheLoadedListAndMovesTheMovedTrackAgain()
        {
            ProgramListItem list = new ProgramListItem { Id = 4, Name = "MORNING", Tracks = new[] { "One", "Two", "Three" }.Select((title, i) => new ProgramTrackItem { Position = i + 1, Title = title }).ToList() };
            // Only the list collection is passed, and the form still shows its one list as chosen.
            using (ProgramCreatorForm form = new ProgramCreatorForm(null, null, new[] { list }, null))
            {
                form.Show();
                Assert.Same(form.ProgramLists[0], Priv.Get<ComboBox>(form, "listChooser").SelectedItem);
                DataGridView grid = Priv.Get<DataGridView>(form, "myListGrid");
                grid.CurrentCell = grid.Rows[0].Cells[0];
                // Two DOWN presses take the first track to the bottom, renumber Position and keep
                // the current row on it.
                Ui.Click(form, "DOWN");
                Ui.Click(form, "DOWN");

                Assert.Equal(new[] { "Two", "Three", "One" }, form.ProgramLists[0].Tracks.OrderBy(track => track.Position).Select(track => track.Title));
                Assert.Equal(2, grid.CurrentRow.Index);
            }
        }

        [Fact]
        public void MonitorSettingsHandsBackAnEditedCopyOnOkAndTheGivenOnesOnCancel()
        {
            // The stored monitor device "9" is not among the devices offered.
            MonitorSettings given = new MonitorSettings
            {
                MainDeviceId = "2",
                MainDeviceName = "Studio Out",
                MonitorDeviceId = "9",
                MonitorDeviceName = "Unplugged Phones",
                AudioEngineMode = "WINDOWS_SAFE",
                MixCurve = "CLASSIC_LINEAR",
                AutoLevelMode = "PROCESSOR_LITE",
                SafetyLimiter = false
            };
            MonitorAudioDevice[] devices = { new MonitorAudioDevice { Id = "1", Name = "Speakers" }, new MonitorAudioDevice { Id = "2", Name = "Studio Out" } };

            using (MonitorSettingsForm cancelled = new MonitorSettingsForm(given, devices))
            {
                // CANCEL hands back the very instance given.
                Ui.Click(cancelled, "CANCEL");
                Assert.Same(given, cancelled.Settings);
            }
            // The devices go in as a list this time instead of an array.
            using (MonitorSettingsForm form = new MonitorSettingsForm(given, devices.ToList()))
            {
                // OK hands back a new object carrying every value over unchanged.
                Ui.Click(form, "OK");
                MonitorSettings copy = form.Settings;
                Assert.NotSame(given, copy);
                // The device no longer listed is kept under its stored id and name.
                Assert.Equal(new object[] { "2", "Studio Out", "9", "Unplugged Phones", "WINDOWS_SAFE", "CLASSIC_LINEAR", "PROCESSOR_LITE", false },
                    new object[] { copy.MainDeviceId, copy.MainDeviceName, copy.MonitorDeviceId, copy.MonitorDeviceName, copy.AudioEngineMode, copy.MixCurve, copy.AutoLevelMode, copy.SafetyLimiter });
            }
        }

        [Fact]
        public void LockedAudioSettingsShowsTheProMessageAndChangesNothing()
        {
            using (MainForm form = App.CreateFresh())
            {
                // The library bytes and the settings object are taken first, so any write or swap
                // shows afterwards.
                byte[] library = File.ReadAllBytes(App.LibraryPath);
                MonitorSettings before = Priv.Get<MonitorSettings>(form, "monitorSettings");
                List<string> boxes = new List<string>();
                // The lock's MessageBox is modal; this timer runs inside its loop and closes it.
                using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    // Closes every form other than the main one and records its title.
                    closer.Tick += delegate
                    {
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                        {
                            boxes.Add(open.Text);
                            open.Close();
                        }
                    };
                    closer.Start();
                    // Returns only after the timer has closed the modal message.
                    Priv.Call(form, "OpenMonitorSettings", null, EventArgs.Empty);
                }

                // One message box, titled like the main window.
                Assert.Equal(new[] { "AIR PLAY V1.0.6 DEMO" }, boxes);
                Assert.Equal("Advanced audio settings are available in AIR PLAY PRO.", Priv.Get<Label>(form, "status").Text);
                Assert.Same(before, Priv.Get<MonitorSettings>(form, "monitorSettings"));
                Assert.Equal(library, File.ReadAllBytes(App.LibraryPath));
            }
        }
    }
}
