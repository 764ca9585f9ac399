/*
 * Declares media upload from a local path to an S3 path returning a string, plus two read-only
 * naming values.
 */
using System.Threading.Tasks;

namespace AlnoVio.Core.Contracts.Services
{
    public interface IS3DataService
    {
        Task<string> UploadMediaFile(string currentFilePath, string s3FilePath);
        string FileNameMetaTag { get; }
        string S3UrlSuffix { get; }
    }
}
