/*
 * Starts MainForm through App and checks its library file and its closing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;
using Xunit;

namespace FenvaBex.Tests
{
    public class MainFormStartTests
    {
        [Fact]
        public void FreshStartSavesALibraryThatTheNextStartReadsBack()
        {
            using (MainForm first = App.CreateFresh())
            {
                Assert.Equal("AIR PLAY V1.0.6 DEMO", first.Text);
                // A fresh start writes the library file at once.
                Assert.True(File.Exists(App.LibraryPath));
                Priv.Get<System.Collections.Generic.List<Song>>(first, "songs").Add(new Song { Id = 7, Artist = "Kept", Title = "Back", Category = "Pop", FileName = "/nowhere/kept.wav" });
                // Saves the added song; the next App.Open reads the same file, and Assert.Single
                // also shows that the fresh library held no other songs.
                Priv.Call(first, "SaveLibrary");
            }
            using (MainForm second = App.Open())
            {
                Song song = Assert.Single(Priv.Get<System.Collections.Generic.List<Song>>(second, "songs"));
                Assert.Equal("Kept", song.Artist);
            }
        }

        [Fact]
        public void CloseAsksLogOutUntilExitOrTheTrialEndConfirmedIt()
        {
            using (MainForm form = App.CreateFresh())
            using (Timer answerNo = new Timer { Interval = 50 })
            {
                // The form's own timer is stopped so only answerNo ticks while the dialog waits.
                Priv.Get<Timer>(form, "timer").Stop();
                form.Show();
                List<string> asked = new List<string>();
                // Runs inside the modal loop: records the open dialog's title and answers No.
                answerNo.Tick += delegate
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Modal);
                    if (dialog == null) return;
                    asked.Add(dialog.Text);
                    dialog.DialogResult = DialogResult.No;
                };
                answerNo.Start();

                // The LOG OUT question answered No keeps the form open.
                form.Close();
                Assert.Equal(new[] { "LOG OUT" }, asked);
                Assert.True(form.Visible);

                // With the flag set, Close asks nothing and disposes the form.
                Priv.Set(form, "exitLogoutConfirmed", true);
                form.Close();
                Assert.Single(asked);
                Assert.True(form.IsDisposed);
            }
        }
    }
}
