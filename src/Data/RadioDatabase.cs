/*
 * Opens the station's SQLite file and reads jingle carts from it. The constructor stores a
 * connection string and runs the whole Schema script once. Each later query opens and disposes its
 * own short-lived connection, so no connection is held between calls and the instance keeps only
 * that string.
 */
using System.Collections.Generic;
using FenvaBex.Models;
using Microsoft.Data.Sqlite;

namespace FenvaBex.Data
{
    /// <summary>
    /// The station's SQLite file. Opening it creates the file when it is missing and every table of
    /// Schema it lacks; tables already there are left as they are.
    /// </summary>
    public sealed class RadioDatabase
    {
        /// <summary>
        /// Run as it stands on every open, and shown by SchemaViewerForm.
        /// </summary>
        public const string Schema =
@"
CREATE TABLE IF NOT EXISTS Artists (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS Songs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Artist TEXT NOT NULL,
    Title TEXT NOT NULL,
    Category TEXT NOT NULL,
    Rotation TEXT NOT NULL,
    Year INTEGER,
    BPM INTEGER,
    FileName TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PlaylistItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SongId INTEGER NOT NULL,
    Position INTEGER NOT NULL,
    StartTime TEXT,
    Player TEXT,
    FOREIGN KEY (SongId) REFERENCES Songs(Id)
);

CREATE TABLE IF NOT EXISTS Spots (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Client TEXT,
    Title TEXT NOT NULL,
    Category TEXT,
    FileName TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PlayHistory (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SongId INTEGER NOT NULL,
    PlayedAt TEXT NOT NULL,
    Player TEXT,
    FOREIGN KEY (SongId) REFERENCES Songs(Id)
);

CREATE TABLE IF NOT EXISTS Settings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Clients (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Contact TEXT
);

CREATE TABLE IF NOT EXISTS SpotSchedules (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SpotId INTEGER NOT NULL,
    DayOfWeek INTEGER NOT NULL,
    Hour INTEGER NOT NULL,
    Minute INTEGER NOT NULL,
    FOREIGN KEY (SpotId) REFERENCES Spots(Id)
);

CREATE TABLE IF NOT EXISTS SpotLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SpotId INTEGER NOT NULL,
    PlayedAt TEXT NOT NULL,
    Status TEXT NOT NULL,
    FOREIGN KEY (SpotId) REFERENCES Spots(Id)
);

CREATE TABLE IF NOT EXISTS ClockTemplates (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Hour INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS ClockTemplateItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TemplateId INTEGER NOT NULL,
    Position INTEGER NOT NULL,
    ItemType TEXT NOT NULL,
    Category TEXT,
    FOREIGN KEY (TemplateId) REFERENCES ClockTemplates(Id)
);";

        /// <summary>
        /// Built once from the file path through SqliteConnectionStringBuilder, so the path is
        /// escaped by the builder rather than spliced in by hand. Every method opens a fresh
        /// connection with it.
        /// </summary>
        private readonly string connectionString;

        public RadioDatabase(string filePath)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                // The whole multi-statement script goes into one command text, and ExecuteNonQuery
                // runs its statements in turn.
                command.CommandText = Schema;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The songs of the JINGLES category in Id order, numbered from 1, each playing its song's
        /// file under the song's title.
        /// </summary>
        public List<CartItem> GetCartItems()
        {
            List<CartItem> carts = new List<CartItem>();
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                // The category is bound as the $category parameter rather than concatenated into
                // the SQL. Ordering by Id makes cart numbering follow insertion order, so deleting
                // a jingle renumbers every later cart.
                command.CommandText = "SELECT Title, Category, FileName FROM Songs WHERE Category = $category ORDER BY Id";
                command.Parameters.AddWithValue("$category", RadioCategories.Jingles);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Number is the 1-based position in this result, not the song Id: jingles
                        // with Ids 4, 9 and 12 become carts 1, 2 and 3. Columns are read by their
                        // position in the SELECT list, so reordering that list changes which field
                        // gets which value.
                        carts.Add(new CartItem { Number = carts.Count + 1, Name = reader.GetString(0), Category = reader.GetString(1), FileName = reader.GetString(2) });
                    }
                }
            }
            // Returns an empty list, never null, when there are no jingles.
            return carts;
        }
    }
}
