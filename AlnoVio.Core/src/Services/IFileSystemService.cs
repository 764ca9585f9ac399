using System.IO;
using System.Threading.Tasks;
using PCLStorage;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// File and folder access through PCLStorage. Methods that return an IFolder may yield null, as
    /// their comments say.
    /// </summary>
    public interface IFileSystemService
    {
        Task<bool> DeleteFile(string path);
        /// <summary>
        /// Returns the new path of the moved file.
        /// </summary>
        Task<string> MoveFile(string sourcePath, string destFolder);
        /// <summary>
        /// With replaceIfExists false an existing file of the same name is not overwritten.
        /// </summary>
        Task<string> RenameFile(string sourcePath, string newName, bool replaceIfExists);
        Task<Stream> OpenFileForRead(string path);

        Task<IFolder> GetApiDataCacheFolder();
        Task<IFolder> GetChecklistPhotoFolder();
        Task<IFolder> GetTempDataFolder();
        string GetResourceRoot();
        Task<IFolder> GetChecklistImagePackFolder();

        Task<IFolder> GetAssessmentImagePackFolder();

        /// <summary>
        ///     Get the checklist item CA photos sub folder
        /// </summary>
        /// <returns>Task which will yield the sub folder, or null</returns>
        Task<IFolder> GetCorrectiveImageSubFolder();

        /// <summary>
        ///     Get the task response photos sub folder
        /// </summary>
        /// <returns>Task which will yield the sub folder, or null</returns>
        Task<IFolder> GetTaskResponseImagesSubFolder();

        /// <summary>
        ///     Get the task photo images sub folder.
        /// </summary>
        /// <returns>Task which will yield the sub folder, or null</returns>
        Task<IFolder> GetTaskImagesSubFolder();

        Task<bool> ClearFolder(IFolder path);
        Task CreateFile(IFolder folder, string fileName, Stream fileContents);
        /// <summary>
        /// The path is relative to GetResourceRoot.
        /// </summary>
        Stream LoadResourceFile(string relativePath);
        Task<bool> FolderExists(string folderName);

        /// <summary>
        /// Kept only for callers of the older API; not used with /api/v3.
        /// </summary>
        [System.Obsolete("No longer used with /api/v3")]
        string GenerateMd5(string rawData);

        [System.Obsolete("No longer used with /api/v3")]
        string GenerateMd5(byte[] rawData);
    }
}
