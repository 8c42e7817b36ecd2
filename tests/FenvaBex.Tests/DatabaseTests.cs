/*
 * Checks RadioDatabase schema creation and jingle carts, and MainForm's first-start loading of
 * jingles. Songs rows are seeded and tables listed directly through Microsoft.Data.Sqlite. Pooled
 * connections are cleared before each file delete, so an earlier form's open connection does not
 * keep writing to a removed file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using FenvaBex.Data;
using FenvaBex.Forms;
using FenvaBex.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace FenvaBex.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// The database file in App.BaseDirectory that a started MainForm opens; the tests delete
        /// it to begin from an empty state.
        /// </summary>
        private static string DatabasePath
        {
            get { return Path.Combine(App.BaseDirectory, "nortarex.sqlite"); }
        }

        /// <summary>
        /// Songs rows as (Id, Title, Category, FileName), written into the file's Songs table.
        /// </summary>
        private static void AddSongs(string path, params object[][] rows)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                foreach (object[] row in rows)
                {
                    SqliteCommand command = connection.CreateCommand();
                    // Artist and Rotation are fixed because the tests only read the other columns.
                    // Parameters keep quotes in titles, such as Late "night" o'clock, intact.
                    command.CommandText = "INSERT INTO Songs (Id, Artist, Title, Category, Rotation, FileName) VALUES ($id, 'A', $title, $category, 'A', $file)";
                    command.Parameters.AddWithValue("$id", row[0]);
                    command.Parameters.AddWithValue("$title", row[1]);
                    command.Parameters.AddWithValue("$category", row[2]);
                    command.Parameters.AddWithValue("$file", row[3]);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static List<string> Tables(string path)
        {
            List<string> tables = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // sqlite_sequence is left out because SQLite creates it by itself for
                // AUTOINCREMENT tables, and the schema text does not list it.
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence'";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) tables.Add(reader.GetString(0));
                }
            }
            return tables;
        }

        [Fact]
        public void FirstStartTakesTheJinglesOfTheDatabaseAndALaterStartTheLibraryFile()
        {
            string folder = App.NewFolder();
            // Pooled connections of earlier MainForms would still write to a deleted file.
            SqliteConnection.ClearAllPools();
            File.Delete(DatabasePath);
            try
            {
                // Constructing RadioDatabase creates the schema, so AddSongs can insert into
                // Songs.
                new RadioDatabase(DatabasePath);
                AddSongs(DatabasePath,
                    new object[] { 1, "Station ID", "JINGLES", Wav.Write(Path.Combine(folder, "id.wav"), 0, 1, 0) },
                    new object[] { 2, "Sweeper", "JINGLES", Wav.Write(Path.Combine(folder, "sweep.wav"), 0, 1, 0) });
                using (MainForm first = App.CreateFresh())
                {
                    Button[] buttons = Priv.Get<Button[]>(first, "instantButtons");
                    // The two jingles take the first buttons, and the remaining ten are labelled
                    // JINGLE 3 to JINGLE 12.
                    Assert.Equal(new[] { "Station ID", "Sweeper" }.Concat(Enumerable.Range(3, 10).Select(n => "JINGLE " + n)), buttons.Select(b => b.Text));
                    Assert.Equal(Path.Combine(folder, "id.wav"), Priv.Get<List<CartItem>>(first, "carts")[0].FileName);
                }
                SqliteConnection.ClearAllPools();
                File.Delete(DatabasePath);
                // The database is deleted before this start, so the jingle names still shown must
                // come from state the first form left behind outside it.
                using (MainForm later = App.Open())
                {
                    Assert.Equal("Sweeper", Priv.Get<Button[]>(later, "instantButtons")[1].Text);
                }
            }
            finally
            {
                // Pools are cleared again so the delete does not meet a connection that is still
                // open.
                SqliteConnection.ClearAllPools();
                File.Delete(DatabasePath);
            }
        }

        [Fact]
        public void CartItemsAreOnlyTheJinglesSongsInIdOrder()
        {
            string path = Path.Combine(App.NewFolder(), "radio.sqlite");
            RadioDatabase database = new RadioDatabase(path);
            AddSongs(path,
                new object[] { 9, "Late \"night\" o'clock", "JINGLES", "/j/late.wav" },
                new object[] { 3, "Pop song", "Pop", "/m/pop.wav" },
                new object[] { 5, "Morning", "JINGLES", "/j/morning.wav" },
                new object[] { 7, "Ad", "SPOTS", "/s/ad.wav" });

            List<CartItem> carts = database.GetCartItems();

            // Music and spot rows are dropped. The jingles come in Id order (5 before 9) but are
            // numbered from 1, whatever their Ids.
            Assert.Equal(new[] { "1 Morning JINGLES /j/morning.wav", "2 Late \"night\" o'clock JINGLES /j/late.wav" },
                carts.Select(c => c.Number + " " + c.Name + " " + c.Category + " " + c.FileName));
        }

        [Fact]
        public void ANewFileGetsEveryTableTheSchemaViewerLists()
        {
            string path = Path.Combine(App.NewFolder(), "new.sqlite");
            new RadioDatabase(path);

            string shown;
            using (SchemaViewerForm viewer = new SchemaViewerForm())
            {
                shown = viewer.Controls.OfType<TextBox>().Single().Text;
            }
            // Table names are taken from the viewer's CREATE TABLE IF NOT EXISTS statements. They
            // must be exactly the 11 tables that a new file gets, so the viewer and the created
            // schema stay in step.
            List<string> listed = Regex.Matches(shown, @"CREATE TABLE IF NOT EXISTS (\w+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(11, listed.Count);
            Assert.Equal(listed.OrderBy(t => t), Tables(path).OrderBy(t => t));
        }
    }
}
