/*
 * Wraps archive extraction, which can flatten all files to the destination root, together with
 * file existence checks and renaming.
 */
namespace PlayerLogic.Interfaces.Utils;

public interface IFileSystemHelper
{
    void ExtractFilesFromArchive(string sourcePath, string destinationPath, bool extractAllFilesToRoot = false);
    bool FileExists(string filePath);
    void RenameFile(string currentFilePath, string newFilePath);
}
