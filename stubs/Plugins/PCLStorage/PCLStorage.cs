// Stand-in for the PCLStorage package, over System.IO: LocalStorage is the app's data folder
// (AlnoVio.Stubs.AppDataFolder).
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Stubs;

namespace PCLStorage
{
    public enum ExistenceCheckResult
    {
        NotFound,
        FileExists,
        FolderExists
    }

    public interface IFolder
    {
        string Path { get; }
        Task<ExistenceCheckResult> CheckExistsAsync(string name, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFileSystem
    {
        IFolder LocalStorage { get; }
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new DesktopFileSystem();

        private sealed class DesktopFileSystem : IFileSystem
        {
            public IFolder LocalStorage => new FileSystemFolder(AppDataFolder.Path);
        }
    }

    public class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>name may be a plain name in this folder or a full path.</summary>
        public Task<ExistenceCheckResult> CheckExistsAsync(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            var path = System.IO.Path.Combine(Path, name);
            var result = File.Exists(path) ? ExistenceCheckResult.FileExists
                : Directory.Exists(path) ? ExistenceCheckResult.FolderExists
                : ExistenceCheckResult.NotFound;
            return Task.FromResult(result);
        }
    }

    public static class PortablePath
    {
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
    }
}
