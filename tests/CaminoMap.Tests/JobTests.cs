/*
 * Drives the running web host end to end over HTTP: trips are created, edited, extracted and
 * deleted through its API. The tests then read the files an extraction writes to the output
 * folder, or open a fresh TripStore on the config folder. All tests share one Host fixture, and so
 * one server and one config folder; tests that touch files make their own folders through
 * Host.Folder. ExtractedTrip builds and extracts a full sample trip for the tests that need one.
 * An extraction starts with a POST answered 202, and Host.Extract or Host.Settle waits for it by
 * polling the status.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using CaminoOnScreen;
using CaminoOnScreen.Models;
using ImageMagick;

namespace CaminoMap.Tests;

/// <summary>The jobs of JOBS.md through the running web host, and the rules they rest on.</summary>
public class JobTests(Host host) : IClassFixture<Host>
{
    HttpClient Http => host.Http;

    Task<HttpResponseMessage> Post(string url, object? body = null) => Http.PostAsJsonAsync(url, body);

    /// <summary>
    /// Reads photos_data.json, a JSON array of photo entries, into a dictionary keyed by each
    /// entry's "p", the photo's path relative to the photos folder, such as "day2/c.arw";
    /// ToDictionary throws if two entries share a path.
    /// </summary>
    static Dictionary<string, JsonElement> Photos(string output) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "photos_data.json"))).RootElement
            .EnumerateArray().ToDictionary(p => p.GetProperty("p").GetString()!);

    /// <summary>A trip of a GPS photo, a portrait photo and two raw files of one name without position, and a track, extracted once.</summary>
    async Task<(string Id, string Output)> ExtractedTrip()
    {
        // The output folder is a sibling "out" of the photos folder, inside the same random parent
        // that Host.Folder makes, so it is not inside the photos folder.
        string photos = Host.Folder("photos"), tracks = Host.Folder("tracks"), output = Path.Combine(photos, "..", "out");
        // Only a.jpg carries its own GPS position; b.jpg and both raw files have to be placed from
        // the track.
        Host.Photo(Path.Combine(photos, "a.jpg"), "2024:05:01 10:00:00", gps: (42.5, -8.25));
        // EXIF orientation 6 is a rotated capture, which the photos data is expected to mark "P",
        // portrait.
        Host.Photo(Path.Combine(photos, "b.jpg"), "2024:05:01 10:00:05", orientation: 6);
        // Two raw files share the name c.arw in different folders, so their previews must keep the
        // subfolder to stay apart.
        Host.Raw(Path.Combine(photos, "c.arw"), 1600, 24, "2024:05:01 10:00:10");
        Host.Raw(Path.Combine(Directory.CreateDirectory(Path.Combine(photos, "day2")).FullName, "c.arw"), 1600, 48, "2024:05:01 10:00:15");
        // The track runs 20 seconds, from 08:00:00Z at (42, -9) to 08:00:20Z at (43, -8); under
        // the Host's Madrid time zone, the photos' local 10:00 times fall inside it.
        File.WriteAllText(Path.Combine(tracks, "walk.tcx"),
            Host.Tcx(Host.Point("2024-05-01T08:00:00Z", 42, -9) + Host.Point("2024-05-01T08:00:20Z", 43, -8)));
        // These settings override the defaults; the preview test checks that quality 70 reaches
        // the written JPEGs.
        var id = await host.NewTrip(new
        {
            name = "Camino", photosFolder = photos, tracksFolder = tracks, outputFolder = output,
            settings = new { jpegQuality = 70, halfSize = true, workers = 2 },
        });
        Assert.Equal("Done", (await host.Extract(id)).GetProperty("status").GetString());
        return (id, output);
    }

    [Fact]
    public async Task TheTripsPageAndItsIconAreServed()
    {
        // HttpClient follows the redirect, so RequestMessage is the final request, and the root
        // path must lead to /trips.html.
        var page = await Http.GetAsync("/");
        Assert.Equal("/trips.html", page.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Camino Map", await page.Content.ReadAsStringAsync());
        var icon = await Http.GetAsync("/icon-camino-map.png");
        Assert.Equal("image/png", icon.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task TripsAreCreatedEditedKeptOverARestartAndDeleted()
    {
        // Settings are left out, so the trip gets the ExtractionSettings defaults, among them JPEG
        // quality 88.
        var id = await host.NewTrip(new { name = "Norte", photosFolder = "/p", outputFolder = "/o" });
        var trip = (await Http.GetFromJsonAsync<JsonElement[]>("/api/trips"))!.Single(t => t.GetProperty("id").GetString() == id);
        Assert.Equal(88, trip.GetProperty("settings").GetProperty("jpegQuality").GetInt32());

        var edited = await Http.PutAsJsonAsync($"/api/trips/{id}", new
        {
            name = "Norte 2", photosFolder = "/p", outputFolder = "/o",
            settings = new { useRawDecode = false, jpegQuality = 60, halfSize = true, workers = 3 },
        });
        Assert.Equal(HttpStatusCode.OK, edited.StatusCode);

        // A fresh TripStore, separate from the server's, sees the edit only if it was saved to the
        // config folder.
        var kept = new TripStore().Get(id)!;
        Assert.Equal(("Norte 2", false, 60, true, 3, ExtractionStatus.Idle),
            (kept.Name, kept.Settings.UseRawDecode, kept.Settings.JpegQuality, kept.Settings.HalfSize, kept.Settings.Workers, kept.Status));

        Assert.Equal(HttpStatusCode.OK, (await Http.DeleteAsync($"/api/trips/{id}")).StatusCode);
        // Each trip is kept as <id>.db in the config folder, and deleting the trip removes that
        // file.
        Assert.False(File.Exists(Path.Combine(Host.ConfigDir, id + ".db")));
        // A second delete, and an edit of the deleted trip, both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.DeleteAsync($"/api/trips/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PutAsJsonAsync($"/api/trips/{id}", new { name = "x" })).StatusCode);
    }

    [Fact]
    public async Task OldTripsJsonIsImportedOnceWithItsStatusAndExistingDatabasesWin()
    {
        var current = await host.NewTrip(new { name = "Current" });
        var json = Path.Combine(Host.ConfigDir, "trips.json");
        // The legacy file holds one trip the store does not know and one whose id already has a
        // database; in the $$ raw string, {{current}} interpolates while single braces stay
        // literal JSON.
        File.WriteAllText(json, $$"""[{"id":"old00001","name":"Old","lastExtracted":"2024-05-01T10:00:00"},{"id":"{{current}}","name":"Stale"}]""");

        // The import is expected to happen when a TripStore is constructed.
        var store = new TripStore();

        // A legacy trip with lastExtracted comes in as Done.
        Assert.Equal(("Old", ExtractionStatus.Done), (store.Get("old00001")!.Name, store.Get("old00001")!.Status));
        // The existing database wins over the stale legacy entry, so the name stays "Current".
        Assert.Equal("Current", store.Get(current)!.Name);
        Assert.False(File.Exists(json));
        // The file is renamed rather than deleted, and no trips.json is left for a later store to
        // import.
        Assert.True(File.Exists(json + ".migrated"));
    }

    [Fact]
    public async Task ExtractionPlacesPhotosByExifOrTrackAndMakesRawPreviewsWithTheTripSettings()
    {
        var (_, output) = await ExtractedTrip();

        // Photo times are local Madrid time, UTC+2 in May, while the track is in UTC. b.jpg at
        // 10:00:05 is 08:00:05Z, a quarter of the way along the 20-second track, so it lands at 42
        // + 0.25 = 42.25 and -9 + 0.25 = -8.75. c.arw at 10:00:10 is halfway, at (42.5, -8.5).
        // a.jpg keeps its EXIF position and the source "exif".
        var photos = Photos(output);
        Assert.Equal(("2024-05-01 10:00:00", 42.5, -8.25, "exif", "L"), Placed(photos["a.jpg"]));
        Assert.Equal(("2024-05-01 10:00:05", 42.25, -8.75, "interpolated", "P"), Placed(photos["b.jpg"]));
        Assert.Equal(("2024-05-01 10:00:10", 42.5, -8.5, "interpolated", "L"), Placed(photos["c.arw"]));
        // A JPEG is shown from its copied source and a raw from its preview; the two c.arw files
        // map to previews/c.jpg and previews/day2/c.jpg.
        Assert.Equal("source/a.jpg", photos["a.jpg"].GetProperty("img").GetString());
        Assert.Equal(("previews/c.jpg", "previews/day2/c.jpg"), (photos["c.arw"].GetProperty("img").GetString(), photos["day2/c.arw"].GetProperty("img").GetString()));

        using var preview = new MagickImage(Path.Combine(output, "previews", "c.jpg"));
        using var day2 = new MagickImage(Path.Combine(output, "previews", "day2", "c.jpg"));
        // The assertion pins the preview sizes the raw decoder yields for the 1600 by 24 and 1600
        // by 48 files, and the quality of 70 from the trip settings.
        Assert.Equal((1506u, 23u, 70u, 45u), (preview.Width, preview.Height, preview.Quality, day2.Height));
        var tracks = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "tracks_data.json"))).RootElement;
        // Each track is named by its file name.
        Assert.Equal("walk.tcx", tracks[0].GetProperty("name").GetString());

        // Takes the date "d", the position, the source "s" and the orientation "o" of one photo
        // entry.
        static (string?, double, double, string?, string?) Placed(JsonElement p) => (p.GetProperty("d").GetString(),
            p.GetProperty("lat").GetDouble(), p.GetProperty("lon").GetDouble(), p.GetProperty("s").GetString(), p.GetProperty("o").GetString());
    }

    [Fact]
    public async Task MapDataIsServedFromTheTripFoldersOnly()
    {
        var (id, _) = await ExtractedTrip();

        // Each output file is reached under /api/trips/{id}/ by its path in the output folder.
        foreach (var file in new[] { "photos_data.json", "tracks_data.json", "previews/c.jpg", "source/a.jpg" })
            Assert.Equal((file, HttpStatusCode.OK), (file, (await Http.GetAsync($"/api/trips/{id}/{file}")).StatusCode));
        // The double slash after source/ would name the absolute path /etc/hostname, outside the
        // trip's folders; the host must answer 400 instead of serving it.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync($"/api/trips/{id}/source//etc/hostname")).StatusCode);
        // Missing files under either folder answer 404, not 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/trips/{id}/source/missing.jpg")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/trips/{id}/previews/missing.jpg")).StatusCode);
    }

    [Fact]
    public async Task RotationWrapsAndEditsSurviveTheNextExtraction()
    {
        var (id, output) = await ExtractedTrip();

        // Rotation starts at 0 and wraps modulo 360: -90 gives 270, and the next +180 gives 450,
        // stored as 90.
        Assert.Equal(270, (await (await Post($"/api/trips/{id}/rotate", new { path = "b.jpg", delta = -90 })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("rot").GetInt32());
        await Post($"/api/trips/{id}/rotate", new { path = "b.jpg", delta = 180 });
        await Post($"/api/trips/{id}/hide", new { path = "a.jpg", hidden = true });
        // Only quarter turns are accepted: 45 is refused with 400 and an unknown photo with 404,
        // and neither changes b.jpg's 90.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post($"/api/trips/{id}/rotate", new { path = "b.jpg", delta = 45 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Post($"/api/trips/{id}/rotate", new { path = "z.jpg", delta = 90 })).StatusCode);

        // Re-extraction rewrites photos_data.json, yet the rotation and the hidden flag set
        // through the API must carry over.
        await host.Extract(id);

        var photos = Photos(output);
        Assert.Equal(90, photos["b.jpg"].GetProperty("rot").GetInt32());
        Assert.True(photos["a.jpg"].GetProperty("hidden").GetBoolean());
    }

    /// <summary>
    /// mkfifo from the C library makes the named pipes, so this test needs a POSIX system.
    /// </summary>
    [DllImport("libc")]
    static extern int mkfifo(string path, int mode);

    [Fact]
    public async Task ExtractionFailsOnAMissingFolderAndASecondRunIsRefusedUntilCancelled()
    {
        // A photos folder that does not exist makes the run end as Failed, with the folder named
        // in the message.
        var missing = await host.NewTrip(new { photosFolder = "/nonexistent", outputFolder = Host.Folder("out") });
        var failed = await host.Extract(missing);
        Assert.Equal("Failed", failed.GetProperty("status").GetString());
        Assert.Contains("nonexistent", failed.GetProperty("message").GetString());

        // Photos that are pipes block the one worker until the test writes to them.
        var photos = Host.Folder("photos");
        // A FIFO opened for reading blocks until a writer opens it, so with workers = 1 the run
        // stays Running on the first pipe.
        var pipes = new[] { "a.jpg", "b.jpg" }.Select(f => Path.Combine(photos, f)).ToArray();
        foreach (var pipe in pipes) Assert.Equal(0, mkfifo(pipe, 0x1b6));
        var id = await host.NewTrip(new { photosFolder = photos, outputFolder = Host.Folder("out"), settings = new { workers = 1 } });
        var before = await host.Status(id);

        Assert.Equal(HttpStatusCode.Accepted, (await Post($"/api/trips/{id}/extract")).StatusCode);
        // While that run is going, a second extract is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post($"/api/trips/{id}/extract")).StatusCode);
        await Post($"/api/trips/{id}/cancel");
        // On each poll, the poke opens every pipe read-write. On Linux that returns without
        // waiting for a peer and releases a worker blocked opening the pipe, so the run can reach
        // the cancellation and end.
        var cancelled = await host.Settle(id, before, () =>
        {
            foreach (var pipe in pipes) new FileStream(pipe, FileMode.Open, FileAccess.ReadWrite).Dispose();
        });

        // A cancelled run returns to Idle rather than Failed, with the message Cancelled.
        Assert.Equal(("Idle", "Cancelled"), (cancelled.GetProperty("status").GetString(), cancelled.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task AlbumsAreCheckedAndImportedAsDone()
    {
        var album = Host.Folder("album");
        // The folder goes URL-escaped in the query string.
        Task<HttpResponseMessage> Check() => Http.GetAsync($"/api/validate-album?folder={Uri.EscapeDataString(album)}");
        Task<HttpResponseMessage> Import() => Post("/api/trips/import", new { name = "A", outputFolder = album });
        var json = Path.Combine(album, "photos_data.json");

        // The album is refused with 422 when photos_data.json is missing, is an empty array, or is
        // not valid JSON, and import is refused the same way.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Check()).StatusCode);
        File.WriteAllText(json, "[]");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Check()).StatusCode);
        File.WriteAllText(json, "{");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Check()).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Import()).StatusCode);

        File.WriteAllText(json, """[{"p":"a.jpg"},{"p":"b.jpg"}]""");
        var valid = await (await Check()).Content.ReadFromJsonAsync<JsonElement>();
        // A valid album reports its photo count, here its two entries.
        Assert.Equal(2, valid.GetProperty("photos").GetInt32());
        var imported = await (await Import()).Content.ReadFromJsonAsync<JsonElement>();
        // An imported album is Done at once, without any extraction.
        Assert.Equal("Done", (await host.Status(imported.GetProperty("id").GetString()!)).GetProperty("status").GetString());
    }
}
