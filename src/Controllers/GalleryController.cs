/*
 * Serves the photo gallery from two Google Drive folders. Index lists every image in one folder,
 * shuffles them and gives the view absolute URLs to StreamImage. GetRandomImage picks one image
 * from the other folder and returns its StreamImage URL. StreamImage sends the image bytes, but
 * only after checking Drive metadata, so it serves only untrashed images whose parent is one of
 * the listed folders.
 */
using Microsoft.AspNetCore.Mvc;
using WeedingPhotoUploader.web.Services;

namespace WeedingPhotoUploader.web.Controllers
{
    public class GalleryController : Controller
    {
        private readonly GoogleDriveService _googleDriveService;

        /// <summary>
        /// Allow-list for StreamImage: a file is served only if at least one of its parents appears
        /// here, so every folder the gallery reads from must be listed.
        /// </summary>
        private static readonly string[] GalleryFolderIds =
        {
            "1OiozwTniA_e3oFGWFd5g4x_VgiAv4Wvs",
            "1f8jRWCyBsQwbstxBx76c7fksrvAGKUiJ"
        };

        public GalleryController()
        {
            // Each controller instance builds its own Drive client, which reads the credential
            // file when constructed and is released in Dispose.
            _googleDriveService = new GoogleDriveService();
        }

        protected override void Dispose(bool disposing)
        {
            _googleDriveService.GetDriveService().Dispose();
            base.Dispose(disposing);
        }

        public async Task<IActionResult> Index()
        {
            string folderId = "1OiozwTniA_e3oFGWFd5g4x_VgiAv4Wvs";
            var imageIds = await _googleDriveService.GetAllImageIdsAsync(folderId);

            // Handle null or empty list
            if (imageIds == null || imageIds.Count == 0)
            {
                return Content("No images found.");
            }

            // Shuffle the image IDs randomly and convert to a list so Razor doesn't recount
            var shuffledImageUrls = imageIds
                .OrderBy(_ => Guid.NewGuid())
                .Select(id => Url.Action("StreamImage", "Gallery", new { fileId = id }, Request.Scheme))
                .ToList();

            return View("Index", shuffledImageUrls);
        }


        // View for gallery images
        public IActionResult Images()
        {
            return View();
        }

        // Return the URL of a random image from Google Drive
        [HttpGet("gallery/random")]
        public async Task<IActionResult> GetRandomImage()
        {
            string folderId = "1f8jRWCyBsQwbstxBx76c7fksrvAGKUiJ";
            var fileId = await _googleDriveService.GetRandomImageIdAsync(folderId);

            if (fileId == null)
                return NotFound("No image found.");

            // Build the URL of the StreamImage action
            var imageUrl = Url.Action("StreamImage", "Gallery", new { fileId = fileId }, Request.Scheme);

            // Return the URL as JSON
            return Ok(imageUrl);
        }

        // Stream image from Drive
        [HttpGet("gallery/image/{fileId}")]
        public async Task<IActionResult> StreamImage(string fileId)
        {
            var driveService = _googleDriveService.GetDriveService();

            var metaRequest = driveService.Files.Get(fileId);
            metaRequest.Fields = "parents, mimeType, trashed";
            metaRequest.SupportsAllDrives = true;

            Google.Apis.Drive.v3.Data.File meta;
            try
            {
                meta = await metaRequest.ExecuteAsync();
            }
            catch (Google.GoogleApiException)
            {
                // Any Drive API error, such as an unknown or inaccessible ID, becomes a plain 404.
                return NotFound();
            }

            // Rejects trashed files, non-images and files outside the gallery folders, so an ID
            // taken from elsewhere in the Drive account yields 404.
            if (meta == null
                || meta.Trashed == true
                || meta.MimeType == null
                || !meta.MimeType.Contains("image/")
                || meta.Parents == null
                || !meta.Parents.Any(p => GalleryFolderIds.Contains(p)))
            {
                return NotFound();
            }

            var request = driveService.Files.Get(fileId);
            var stream = new MemoryStream();
            // The whole file is held in memory before the response starts.
            await request.DownloadAsync(stream);
            // Rewind after the download; otherwise File would read from the end and send an empty
            // body.
            stream.Position = 0;
            return File(stream, meta.MimeType);
        }

    }
}
