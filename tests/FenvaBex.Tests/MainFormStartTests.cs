using System.IO;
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
                Assert.True(File.Exists(App.LibraryPath));
                Priv.Get<System.Collections.Generic.List<Song>>(first, "songs").Add(new Song { Id = 7, Artist = "Kept", Title = "Back", Category = "Pop", FileName = "/nowhere/kept.wav" });
                Priv.Call(first, "SaveLibrary");
            }
            using (MainForm second = App.Open())
            {
                Song song = Assert.Single(Priv.Get<System.Collections.Generic.List<Song>>(second, "songs"));
                Assert.Equal("Kept", song.Artist);
            }
        }
    }
}
