/*
 * Loads and saves the library state as XML at one file path. Load returns an empty state when the
 * file is missing. Save writes a ".tmp" sibling first, then deletes the old file and moves the new
 * one into place, so a failed serialization leaves the previous file untouched.
 */
using System.IO;
using System.Xml.Serialization;
using FenvaBex.Models;

namespace FenvaBex.Services
{
    public sealed class LibraryStore
    {
        public LibraryStore(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }

        public bool Exists()
        {
            return File.Exists(FilePath);
        }

        /// <summary>
        /// Deserialization errors propagate to the caller.
        /// </summary>
        public LibraryState Load()
        {
            if (!Exists())
            {
                return new LibraryState();
            }

            using (FileStream stream = File.OpenRead(FilePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LibraryState));
                return (LibraryState)serializer.Deserialize(stream);
            }
        }

        public void Save(LibraryState state)
        {
            string directory = Path.GetDirectoryName(FilePath);
            // An empty directory name means a bare file name in the current directory, so there is
            // nothing to create.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporaryPath = FilePath + ".tmp";
            using (FileStream stream = File.Create(temporaryPath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LibraryState));
                serializer.Serialize(stream, state);
            }

            // File.Move fails when the target exists, so the old file is deleted first; between
            // the two steps only the .tmp copy exists.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
            File.Move(temporaryPath, FilePath);
        }
    }
}
