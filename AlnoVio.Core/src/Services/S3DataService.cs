using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Logging;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Puts media files into the S3 bucket named by the credentials the location hands out
    /// (settings S3*). The object is addressed as https://{bucket}.s3.amazonaws.com/{key}; when the
    /// ApiBaseUrlOverride setting is set, the storage is the server at that address instead:
    /// {override}/s3/{bucket}/{key}.
    /// </summary>
    public class S3DataService : IS3DataService
    {
        private readonly ISettingsService _settingsService;

        public string FileNameMetaTag => SettingsKeys.FileNameMetaTag;
        public string S3UrlSuffix => SettingsKeys.S3UrlSuffix;

        public S3DataService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// Uploads the file under the given key and returns the key, or null when the upload failed.
        /// </summary>
        public async Task<string> UploadMediaFile(string currentFilePath, string s3FilePath)
        {
            var credentials = _settingsService.GetS3Credentials();
            if (string.IsNullOrEmpty(credentials?.BucketName))
            {
                Logger.Error("Unable to upload media file. No S3 bucket is configured.");
                return null;
            }

            var key = s3FilePath.TrimStart('/');
            var url = GetObjectUrl(credentials.BucketName, key);
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Put, url))
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(600) })
                {
                    request.Content = new ByteArrayContent(File.ReadAllBytes(currentFilePath));
                    request.Headers.Add("x-amz-meta-" + FileNameMetaTag, Path.GetFileName(currentFilePath));
                    using (var response = await client.SendAsync(request))
                    {
                        Logger.Info($"S3 upload of {currentFilePath} to {url}: [{(int)response.StatusCode}] {response.StatusCode}");
                        return response.IsSuccessStatusCode ? key : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"S3 upload of {currentFilePath} failed: {ex.Message}");
                return null;
            }
        }

        private string GetObjectUrl(string bucket, string key)
        {
            var overrideUrl = _settingsService.GetString(SettingsKeys.ApiBaseUrlOverride, null);
            if (!string.IsNullOrEmpty(overrideUrl))
            {
                return $"{overrideUrl.TrimEnd('/')}/s3/{bucket}/{key}";
            }
            return $"https://{bucket}{S3UrlSuffix}/{key}";
        }
    }
}
