namespace Zenmetix.Vision.Model.Services;

/// <summary>
/// Opens a log folder for the user.
/// </summary>
public interface ILogFolderService
{
    /// <summary>
    /// Reveals the given folder in the host platform's file manager.
    /// </summary>
    void Reveal(string folderPath, string filePath);
}
