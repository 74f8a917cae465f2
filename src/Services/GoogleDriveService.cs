/*
 * Wraps one Google Drive client, authorised with full Drive scope from a credential file when
 * constructed, and answers folder queries for the gallery. Both listing methods ask for untrashed
 * images whose parent is the given folder, including items on shared drives. They follow page
 * tokens until every page is merged; one returns all IDs, the other a single random ID.
 * GetDriveService exposes the same client so callers can issue their own requests and dispose it.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using System.IO;
using System.Threading.Tasks;

namespace WeedingPhotoUploader.web.Services
{
    public class GoogleDriveService
    {
        private readonly DriveService _driveService;

        public GoogleDriveService()
        {
            GoogleCredential credential;
            using (var stream = new FileStream("Google_Credential.json", FileMode.Open, FileAccess.Read))
            {
                credential = GoogleCredential.FromStream(stream)
                    .CreateScoped(DriveService.Scope.Drive);
            }

            _driveService = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = Environment.GetEnvironmentVariable("DRIVE_BASE_URI"),
                ApplicationName = "WeddingGallery"
            });
        }

        public async Task<string> GetRandomImageIdAsync(string folderId)
        {
            var listRequest = _driveService.Files.List();
            listRequest.Q = $"'{folderId}' in parents and mimeType contains 'image/' and trashed = false";
            listRequest.Fields = "nextPageToken, files(id)";
            listRequest.SupportsAllDrives = true;
            listRequest.IncludeItemsFromAllDrives = true;

            var fileList = await listRequest.ExecuteAsync();
            // Each pass copies the next-page token into the request and stops when Drive returns
            // none; pages of 100, 100 and 20 files end as one list of 220.
            while ((listRequest.PageToken = fileList.NextPageToken) != null)
            {
                var earlier = fileList.Files;
                fileList = await listRequest.ExecuteAsync();
                // Earlier pages go first, so the final response holds every file in page order.
                fileList.Files = [.. earlier, .. fileList.Files];
            }
            var files = fileList.Files;
            // Null, not an empty string, signals that there are no images; GetRandomImage turns it
            // into a 404.
            if (files == null || files.Count == 0)
                return null;

            var rand = new Random();
            var randomFile = files[rand.Next(files.Count)];
            return randomFile.Id;
        }
        public DriveService GetDriveService()
        {
            return _driveService;
        }

        public async Task<List<string>> GetAllImageIdsAsync(string folderId)
        {
            var listRequest = _driveService.Files.List();
            listRequest.Q = $"'{folderId}' in parents and mimeType contains 'image/' and trashed = false";
            listRequest.Fields = "nextPageToken, files(id)";
            listRequest.SupportsAllDrives = true;
            listRequest.IncludeItemsFromAllDrives = true;

            var fileList = await listRequest.ExecuteAsync();
            while ((listRequest.PageToken = fileList.NextPageToken) != null)
            {
                var earlier = fileList.Files;
                fileList = await listRequest.ExecuteAsync();
                fileList.Files = [.. earlier, .. fileList.Files];
            }
            // A missing file list gives an empty list, never null.
            return fileList.Files?.Select(f => f.Id).ToList() ?? new List<string>();
        }
    }
}
