/*
 * Runs the site in memory through WebApplicationFactory and checks its pages, upload, slideshow,
 * gallery, image streaming and wishes end to end against the stubs project. That project runs as a
 * separate dotnet run process on a fresh temporary data folder. Site points the site at the stubs
 * through two environment variables. It then waits for the credential file, which the stubs write
 * only after both their servers listen. xUnit's class fixture shares one Site, so one data folder
 * and one in-memory database serve every test in SiteTests. Tests that count files or rows must
 * therefore clear or allow for what earlier tests left.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using WeedingPhotoUploader.web.Services;
using Xunit;

// The site as Program.cs joins it, with the stand-ins of stubs/ started on a fresh data folder.
public class Site : WebApplicationFactory<Program>
{
    /// <summary>
    /// These are the Drive folder ids the tests expect the site to upload into and show its gallery
    /// from, and the stubs keep each one as a subfolder of Data.
    /// </summary>
    public const string Uploads = "1f8jRWCyBsQwbstxBx76c7fksrvAGKUiJ", Gallery = "1OiozwTniA_e3oFGWFd5g4x_VgiAv4Wvs";
    public readonly string Data = Directory.CreateTempSubdirectory().FullName;
    readonly Process stubs;

    public Site()
    {
        // Deleting any earlier file makes the wait loop below see only a file written by this
        // run's stubs.
        var credential = Path.GetFullPath("Google_Credential.json");
        File.Delete(credential);
        // These are set before any client exists, so the site that the factory builds later in
        // this process sees them.
        Environment.SetEnvironmentVariable("DRIVE_BASE_URI", "http://127.0.0.1:5081/drive/v3/");
        Environment.SetEnvironmentVariable("DB_CONNECTION_STRING", "Server=tcp:127.0.0.1,1433;User ID=site;Password=stand-in;Encrypt=False");
        // The path climbs from bin/<configuration>/<framework>/ under tests to the repository
        // root. For example, /r/tests/bin/Debug/net9.0/ climbs to /r, which gives /r/stubs.
        var project = Path.GetFullPath("../../../../stubs", AppContext.BaseDirectory);
        stubs = Process.Start("dotnet", ["run", "--project", project, "--", Data, credential]);
        // The loop polls every 100 ms and gives up after about two minutes, since dotnet run may
        // build first, or as soon as the stubs process has exited.
        for (var waited = 0; !File.Exists(credential); waited += 100)
        {
            if (waited > 120_000 || stubs.HasExited) throw new TimeoutException("The stand-ins did not start.");
            Thread.Sleep(100);
        }
    }

    public void Put(string folder, string name, byte[] bytes) =>
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, folder)).FullName, name), bytes);

    protected override void Dispose(bool disposing)
    {
        // dotnet run starts the stubs as a child process, so killing only the dotnet process would
        // leave ports 5081 and 1433 held.
        stubs.Kill(entireProcessTree: true);
        base.Dispose(disposing);
    }
}

public class SiteTests(Site site) : IClassFixture<Site>
{
    readonly HttpClient client = site.CreateClient();
    /// <summary>
    /// The stubs judge the type by the .jpg extension only, and the tests compare these bytes back
    /// one for one.
    /// </summary>
    static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];

    [Theory]
    [InlineData("/", "action=\"/api/upload\"")]
    [InlineData("/Home/barcode", "/barcode.png")]
    [InlineData("/Home/Wish", "/Home/SubmitWish")]
    [InlineData("/Home/Error", "Request ID")]
    public async Task PagesWithoutDriveOrDatabaseOpen(string page, string expected)
    {
        Assert.Contains(expected, await client.GetStringAsync(page));
    }

    [Fact]
    public async Task UploadPutsThePhotoIntoTheDriveFolderAndRefusesNoFile()
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(Jpeg), "photo", "upload.jpg" } };
        var response = await client.PostAsync("/api/upload", form);
        Assert.Equal("Upload successful", await response.Content.ReadAsStringAsync());
        // The name stays unchanged only because no upload.jpg exists yet, since the stubs prefix a
        // clashing name.
        Assert.Equal(Jpeg, File.ReadAllBytes(Path.Combine(site.Data, Site.Uploads, "upload.jpg")));

        response = await client.PostAsync("/api/upload", new MultipartFormDataContent());
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("No file provided.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SlideshowGetsARandomPhotoOfTheUploadFolderAndStreamsIt()
    {
        // The upload test may have left files here, so the folder is removed to make the first
        // random request find nothing.
        if (Directory.Exists(Path.Combine(site.Data, Site.Uploads))) Directory.Delete(Path.Combine(site.Data, Site.Uploads), true);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/gallery/random")).StatusCode);

        site.Put(Site.Uploads, "only.jpg", Jpeg);
        Assert.Contains("/gallery/", await client.GetStringAsync("/Gallery/Images"));
        var url = await client.GetStringAsync("/gallery/random");
        Assert.Equal(Jpeg, await client.GetByteArrayAsync(url));

        // Together with only.jpg there are 201 files. Listing only Drive's first page would allow
        // at most 100 distinct URLs, while 300 draws over all 201 give about 156.
        for (var i = 0; i < 200; i++) site.Put(Site.Uploads, $"{i}.jpg", Jpeg);
        var urls = await Task.WhenAll(Enumerable.Range(0, 300).Select(_ => client.GetStringAsync("/gallery/random")));
        Assert.True(urls.Distinct().Count() > 100); // more than Drive's first page
    }

    [Fact]
    public async Task GalleryShowsEveryImageOfItsFolder()
    {
        Assert.Equal("No images found.", await client.GetStringAsync("/Gallery"));

        site.Put(Site.Gallery, "a.jpg", Jpeg);
        site.Put(Site.Gallery, "b.png", [0x89, 0x50, 0x4E, 0x47]);
        site.Put(Site.Gallery, "notes.txt", [0x41]);
        // This gives 103 files over two pages. The expected 102 counts a.jpg, b.png and the
        // hundred numbered JPEGs, without notes.txt.
        for (var i = 0; i < 100; i++) site.Put(Site.Gallery, $"{i}.jpg", Jpeg);
        var page = await client.GetStringAsync("/Gallery");
        Assert.Equal(102, page.Split("<img src=\"").Length - 1);
        Assert.Contains("/gallery/image/", page);
    }

    [Fact]
    public async Task ImageStreamRefusesUnknownIdsAndFilesOutsideTheGalleryFolders()
    {
        site.Put("elsewhere", "secret.jpg", Jpeg);
        // The site's own Drive service lists the id of a file outside both folders, and the site
        // must still refuse to stream it.
        var outside = Assert.Single(await new GoogleDriveService().GetAllImageIdsAsync("elsewhere"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/gallery/image/{outside}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/gallery/image/unknown")).StatusCode);
    }

    [Fact]
    public async Task SubmittedWishesShowOnTheWishesPage()
    {
        foreach (var message in new[] { "Many happy years", "Dance all night" })
        {
            var response = await client.PostAsJsonAsync("/Home/SubmitWish", new { name = "Ben", message });
            Assert.Equal("{\"success\":true}", await response.Content.ReadAsStringAsync());
        }
        // Removing line endings lets . match across the page, and the order holds because the
        // stubs return rows in insertion order.
        Assert.Matches("Many happy years.*Ben.*Dance all night.*Ben", (await client.GetStringAsync("/Home/Wishes")).ReplaceLineEndings(""));
    }

    [Fact]
    public async Task AWishWithoutANameIsRefusedAndNotStored()
    {
        var response = await client.PostAsJsonAsync("/Home/SubmitWish", new { name = (string?)null, message = "Nameless wish" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("\"success\":false", await response.Content.ReadAsStringAsync());
        Assert.DoesNotContain("Nameless wish", await client.GetStringAsync("/Home/Wishes"));
    }
}
