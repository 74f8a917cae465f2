/*
 * Serves the home, barcode, wish and error pages and accepts wishes as JSON, storing or listing
 * them through DatabaseService. It also uploads a single posted photo straight into a Google Drive
 * folder. The upload builds its own Drive client for each request with a file-level scope,
 * separate from the gallery's client.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WeedingPhotoUploader.web.Models;
using WeedingPhotoUploader.web.Services;

namespace WeedingPhotoUploader.web.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;

        private readonly DatabaseService _databaseService;

        public HomeController(ILogger<HomeController> logger)
        {
            _logger = logger;
            // Created directly rather than injected, so every controller instance reads the
            // connection string again.
            _databaseService = new DatabaseService();
        }

        public IActionResult Index()
        {
            return View();
        }

        public IActionResult barcode()
        {
            return View();
        }

        [Obsolete]
        public IActionResult Wishes()
        {
            var wishes = _databaseService.GetWishes();
            return View(wishes);
        }

        public IActionResult Wish()
        {
            return View();
        }

        [HttpPost("Home/SubmitWish")]
        [Obsolete]
        public IActionResult Submit([FromBody] WishViewModel model)
        {
            // An invalid or incomplete body gets a 400 with success false and never reaches the
            // database.
            if (ModelState.IsValid)
            {
                _databaseService.SaveWish(model);
                return Ok(new { success = true });
            }
            return BadRequest(new { success = false, message = "Invalid data" });
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Prefers the current Activity ID so the error can be matched to tracing, falling back
            // to the per-request trace identifier.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        [HttpPost("api/upload")]
        public async Task<IActionResult> UploadToDrive(IFormFile photo)
        {
            // Rejects a missing form field as well as a zero-byte file.
            if (photo == null || photo.Length == 0)
                return BadRequest("No file provided.");

            // Use relative path to the credential file
            var credentialPath = "Google_Credential.json";
            GoogleCredential credential;
            // The relative path resolves against the process working directory, and the stream is
            // closed once the credential is built.
            using (var stream = new FileStream(credentialPath, FileMode.Open, FileAccess.Read))
            {
                credential = GoogleCredential.FromStream(stream)
                    .CreateScoped(DriveService.Scope.DriveFile);
            }

            using var driveService = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = Environment.GetEnvironmentVariable("DRIVE_BASE_URI"),
                ApplicationName = "WeddingGallery"
            });

            var fileMeta = new Google.Apis.Drive.v3.Data.File
            {
                Name = photo.FileName,
                Parents = new List<string> { "1f8jRWCyBsQwbstxBx76c7fksrvAGKUiJ" }
            };

            using var memoryStream = new MemoryStream();
            await photo.CopyToAsync(memoryStream);
            // Rewind after copying, or the upload would read from the end and send no content.
            memoryStream.Position = 0;

            var request = driveService.Files.Create(fileMeta, memoryStream, photo.ContentType);
            request.Fields = "id, webViewLink, webContentLink";

            var result = await request.UploadAsync();

            // Any status other than Completed maps to 500.
            if (result.Status != Google.Apis.Upload.UploadStatus.Completed)
                return StatusCode(500, "Upload failed.");

            return Ok("Upload successful");
        }

    }
}
