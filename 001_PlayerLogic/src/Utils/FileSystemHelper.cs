using System.IO;
using System.IO.Compression;
using PlayerLogic.Interfaces.Utils;

namespace PlayerLogic.Utils
{
    public class FileSystemHelper : IFileSystemHelper
    {
        /// <summary>
        /// Extracts a zip archive, overwriting files that are already there.
        /// </summary>
        public void ExtractFilesFromArchive(string sourcePath, string destinationPath, bool extractAllFilesToRoot = false)
        {
            if (!extractAllFilesToRoot)
            {
                ZipFile.ExtractToDirectory(sourcePath, destinationPath, true);
                return;
            }

            Directory.CreateDirectory(destinationPath);
            using var archive = ZipFile.OpenRead(sourcePath);
            // Folder entries have an empty Name and are skipped; files keep only their own name.
            foreach (var entry in archive.Entries.Where(entry => entry.Name != string.Empty))
            {
                entry.ExtractToFile(Path.Combine(destinationPath, entry.Name), true);
            }
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public void RenameFile(string currentFilePath, string newFilePath)
        {
            File.Move(currentFilePath, newFilePath);
        }
    }
}
