using System.IO;
using System.Threading.Tasks;
using PCLStorage;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// File and folder access shared by the platforms, over System.IO. App folders live under
    /// FileSystem.LocalStorage and are created on first use; each platform supplies its photo and
    /// temp folders, its resource root and its MD5.
    /// </summary>
    public abstract class FileSystemServiceBase : IFileSystemService
    {
        protected IFileSystem FileSystem { get; }

        protected FileSystemServiceBase(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        protected abstract Task<IFolder> GetUserPhotoFolder();
        public abstract Task<IFolder> GetTempDataFolder();
        public abstract string GetResourceRoot();
        public abstract Stream LoadResourceFile(string relativePath);
        public abstract string GenerateMd5(string rawData);
        public abstract string GenerateMd5(byte[] rawData);

        /// <summary>
        /// The folder called name inside parent, created if it does not exist yet.
        /// </summary>
        protected Task<IFolder> GetOrCreate(IFolder parent, string name)
        {
            var path = Path.Combine(parent.Path, name);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new FileSystemFolder(path));
        }

        public Task<bool> DeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromResult(false);

            File.Delete(path);
            return Task.FromResult(true);
        }

        public Task<string> MoveFile(string sourcePath, string destFolder)
        {
            Directory.CreateDirectory(destFolder);
            var destPath = Path.Combine(destFolder, Path.GetFileName(sourcePath));
            if (File.Exists(destPath))
                File.Delete(destPath);
            File.Move(sourcePath, destPath);
            return Task.FromResult(destPath);
        }

        /// <summary>
        /// When replaceIfExists is false and the name is taken, the file gets the next free name,
        /// for example "photo (2).jpg".
        /// </summary>
        public Task<string> RenameFile(string sourcePath, string newName, bool replaceIfExists)
        {
            var folder = Path.GetDirectoryName(sourcePath);
            var destPath = Path.Combine(folder, newName);
            if (destPath == sourcePath)
                return Task.FromResult(destPath);

            if (File.Exists(destPath))
            {
                if (replaceIfExists)
                {
                    File.Delete(destPath);
                }
                else
                {
                    var baseName = Path.GetFileNameWithoutExtension(newName);
                    var extension = Path.GetExtension(newName);
                    for (var n = 2; File.Exists(destPath); n++)
                        destPath = Path.Combine(folder, $"{baseName} ({n}){extension}");
                }
            }

            File.Move(sourcePath, destPath);
            return Task.FromResult(destPath);
        }

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public Task<Stream> OpenFileForRead(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromResult<Stream>(null);

            return Task.FromResult<Stream>(File.OpenRead(path));
        }

        public Task<IFolder> GetApiDataCacheFolder() => GetOrCreate(FileSystem.LocalStorage, "ApiData");

        public Task<IFolder> GetChecklistPhotoFolder() => GetUserPhotoFolder();

        public Task<IFolder> GetChecklistImagePackFolder() => GetOrCreate(FileSystem.LocalStorage, "ImagePack");

        public Task<IFolder> GetAssessmentImagePackFolder() => GetOrCreate(FileSystem.LocalStorage, "AssessmentImagePack");

        public async Task<IFolder> GetCorrectiveImageSubFolder() => await GetOrCreate(await GetUserPhotoFolder(), "CorrectiveImages");

        public async Task<IFolder> GetTaskResponseImagesSubFolder() => await GetOrCreate(await GetUserPhotoFolder(), "TaskResponseImages");

        public async Task<IFolder> GetTaskImagesSubFolder() => await GetOrCreate(await GetUserPhotoFolder(), "TaskImages");

        /// <summary>
        /// Deletes everything inside the folder and keeps the folder itself.
        /// </summary>
        public Task<bool> ClearFolder(IFolder path)
        {
            if (path == null || !Directory.Exists(path.Path))
                return Task.FromResult(false);

            var directory = new DirectoryInfo(path.Path);
            foreach (var file in directory.GetFiles())
                file.Delete();
            foreach (var folder in directory.GetDirectories())
                folder.Delete(true);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Writes the stream to fileName in folder, replacing a file of that name.
        /// </summary>
        public async Task CreateFile(IFolder folder, string fileName, Stream fileContents)
        {
            Directory.CreateDirectory(folder.Path);
            using (var file = File.Create(Path.Combine(folder.Path, fileName)))
            {
                await fileContents.CopyToAsync(file);
            }
        }

        /// <summary>
        /// folderName is relative to LocalStorage.
        /// </summary>
        public Task<bool> FolderExists(string folderName)
        {
            return Task.FromResult(Directory.Exists(Path.Combine(FileSystem.LocalStorage.Path, folderName)));
        }
    }
}
