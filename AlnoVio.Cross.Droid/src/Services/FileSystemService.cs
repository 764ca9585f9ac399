/*
 * Gives the shared file system service its Android folders, asset access and hashing. Photo and
 * temporary folders sit under the PCLStorage local storage, and bundled resources are read from
 * the app's assets. MD5 digests are returned as hex text, and the string overload encodes to UTF-8
 * before using the byte overload, so both give the same text for the same bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PCLStorage;
using AlnoVio.Core.Services;
using Xamarin.Forms;

namespace AlnoVio.Cross.Droid.Services
{
    internal class FileSystemService : FileSystemServiceBase
    {
        public FileSystemService(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        protected override async Task<IFolder> GetUserPhotoFolder()
        {
            // The folder is looked up or created by name under local storage on each call, so
            // callers need not create it first.
            var locationFolder = await GetOrCreate(FileSystem.LocalStorage, "photos");
            return locationFolder;
        }

        public override async Task<IFolder> GetTempDataFolder()
        {
            var tempDataFolder = await GetOrCreate(FileSystem.LocalStorage, "temp");
            return tempDataFolder;
        }

        public override string GetResourceRoot()
        {
            // Resources in Xamarin.Android are (as of the time of writing) stored in the assets folder.
            return "file:///android_asset/";
        }

        public override Stream LoadResourceFile(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                throw new ArgumentException("A path must be specified");
            }
            // The path is relative to the assets folder, the place GetResourceRoot points to as a
            // URI.
            var assets = Forms.Context.Assets;
            return assets.Open(relativePath);
        }

        public override string GenerateMd5(byte[] buffer)
        {
            var cryptoService = new MD5CryptoServiceProvider();
            var hash = cryptoService.ComputeHash(buffer);
            var sb = new StringBuilder();
            foreach (var item in hash)
            {
                // "x2" writes each byte as two lowercase hex digits, e.g. 10 becomes "0a", so a
                // 16-byte MD5 yields 32 characters.
                sb.Append(item.ToString("x2"));
            }

            return sb.ToString();
        }

        public override string GenerateMd5(string rawData)
        {
            var data = Encoding.UTF8.GetBytes(rawData);
            var md5Hash = GenerateMd5(data);

            return md5Hash;
        }
    }
}
