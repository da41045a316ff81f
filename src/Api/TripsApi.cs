/*
 * Exposes trip management as HTTP endpoints. It covers CRUD against TripStore, background photo
 * extraction with cancellation and status polling, serving generated JSON, preview and source
 * images, importing an already processed output folder, and a native folder picker. Running
 * extractions are tracked in a static dictionary keyed by trip id under a lock, so at most one run
 * per trip exists in this process. The background task reports progress through store.SetStatus,
 * and GetStatus reads it back. File-serving handlers resolve paths against the trip's folders and
 * reject any path that leaves them.
 */
using System.Windows.Forms;
using CaminoOnScreen.Models;
using CaminoOnScreen.Processing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using System.Text.Json;

namespace CaminoOnScreen.Api;

public static class TripsApi
{
    /// <summary>
    /// Route segments such as {id} bind to same-named string parameters, TripStore is injected, and
    /// the {*file} and {*relpath} catch-all segments may contain slashes.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet ("/api/trips",                              GetAll);
        app.MapPost("/api/trips",                              Create);
        app.MapPut ("/api/trips/{id}",                         Update);
        app.MapDelete("/api/trips/{id}",                       Delete);
        app.MapPost("/api/trips/{id}/extract",                 StartExtract);
        app.MapPost("/api/trips/{id}/cancel",                  CancelExtract);
        app.MapGet ("/api/trips/{id}/status",                  GetStatus);
        app.MapGet ("/api/trips/{id}/photos_data.json",        ServePhotos);
        app.MapGet ("/api/trips/{id}/tracks_data.json",        ServeTracks);
        app.MapGet ("/api/trips/{id}/previews/{*file}",        ServePreview);
        app.MapGet ("/api/trips/{id}/source/{*relpath}",       ServeSource);
        app.MapGet ("/api/browse-folder",                      BrowseFolder);
        app.MapGet ("/api/validate-album",                     ValidateAlbum);
        app.MapPost("/api/trips/import",                       ImportAlbum);
    }

    // ── CRUD ──────────────────────────────────────────────────────────────────

    static IResult GetAll(TripStore store)
        => Results.Ok(store.All());

    static IResult Create(TripConfig body, TripStore store)
    {
        // The id is the first 8 hex characters of a dashless GUID, for example "3f2a9c1b"; any Id
        // sent in the body is overwritten.
        body.Id = Guid.NewGuid().ToString("N")[..8];
        return Results.Ok(store.Add(body));
    }

    static IResult Update(string id, TripConfig body, TripStore store)
    {
        // The route id replaces whatever Id the body carried, so the body cannot redirect the
        // update to another trip.
        body.Id = id;
        return store.Update(body) ? Results.Ok(body) : Results.NotFound();
    }

    static IResult Delete(string id, TripStore store)
        => store.Delete(id) ? Results.Ok() : Results.NotFound();

    // ── Extraction ────────────────────────────────────────────────────────────

    static readonly Dictionary<string, CancellationTokenSource> _running = new();
    /// <summary>
    /// Every read or write of _running takes this lock, including the removal done from the
    /// background task.
    /// </summary>
    static readonly object _runLock = new();

    static IResult StartExtract(string id, TripStore store)
    {
        var trip = store.Get(id);
        if (trip is null) return Results.NotFound();

        lock (_runLock)
        {
            // The check and the insert share one lock, so two concurrent requests cannot both
            // start a run; the second gets 409.
            if (_running.ContainsKey(id))
                return Results.Conflict(new { error = "extraction already running" });

            var cts = new CancellationTokenSource();
            _running[id] = cts;

            // The task is not awaited: the request returns 202 at once and the client polls
            // GetStatus, while all exceptions are caught inside the task.
            _ = Task.Run(async () =>
            {
                store.SetStatus(id, ExtractionStatus.Running, 0, 0, "Starting…");
                try
                {
                    Directory.CreateDirectory(trip.OutputFolder);
                    // Each progress callback writes (done, total, msg) into the store with Running
                    // status.
                    var processor = new PhotoProcessor(trip, (done, total, msg) =>
                        store.SetStatus(id, ExtractionStatus.Running, done, total, msg));
                    await processor.RunAsync(cts.Token);
                    store.SetStatus(id, ExtractionStatus.Done, 0, 0, "Complete");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is recorded as Idle with the message "Cancelled" rather than as
                    // Failed.
                    store.SetStatus(id, ExtractionStatus.Idle, 0, 0, "Cancelled");
                }
                catch (Exception ex)
                {
                    store.SetStatus(id, ExtractionStatus.Failed, 0, 0, ex.Message);
                }
                finally
                {
                    // The slot is freed after success, cancellation or failure, which lets a later
                    // StartExtract for this id proceed.
                    lock (_runLock) _running.Remove(id);
                }
            });
        }

        return Results.Accepted();
    }

    /// <summary>
    /// Returns 200 even when no run is active. Cancellation is only signalled here; the run's own
    /// catch block sets the final status.
    /// </summary>
    static IResult CancelExtract(string id)
    {
        lock (_runLock)
            if (_running.TryGetValue(id, out var cts)) cts.Cancel();
        return Results.Ok();
    }

    static IResult GetStatus(string id, TripStore store)
    {
        var trip = store.Get(id);
        return trip is null ? Results.NotFound() : Results.Ok(new
        {
            status   = trip.Status,
            progress = trip.Progress,
            total    = trip.Total,
            message  = trip.StatusMessage,
            last     = trip.LastExtracted
        });
    }

    // ── Data files ────────────────────────────────────────────────────────────

    static IResult ServePhotos(string id, TripStore store)
        => ServeFile(id, store, "photos_data.json", "application/json");

    static IResult ServeTracks(string id, TripStore store)
        => ServeFile(id, store, "tracks_data.json", "application/json");

    /// <summary>
    /// The file may name a subdirectory path; ServeFile's containment check rejects paths that
    /// escape the output folder.
    /// </summary>
    static IResult ServePreview(string id, string file, TripStore store)
        => ServeFile(id, store, Path.Combine("previews", file), "image/jpeg");

    static IResult ServeSource(string id, string relpath, TripStore store)
    {
        var trip = store.Get(id);
        // An imported album has no photos folder to serve from.
        if (trip is null || string.IsNullOrEmpty(trip.PhotosFolder)) return Results.NotFound();

        // GetFullPath collapses ".." segments; if relpath is rooted, Combine returns it alone, and
        // the check below catches that too.
        var fullPath = Path.GetFullPath(Path.Combine(trip.PhotosFolder, relpath));

        // Prevent path traversal
        var root = Path.GetFullPath(trip.PhotosFolder);
        // The trailing separator stops a sibling folder from passing as a prefix:
        // "C:\Photos2\x.jpg" does not start with "C:\Photos\".
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest();

        if (!File.Exists(fullPath)) return Results.NotFound();

        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        // Only .jpg, .jpeg and .png get image types; every other extension is sent as
        // application/octet-stream.
        var contentType = ext switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", _ => "application/octet-stream" };
        return Results.File(fullPath, contentType);
    }

    static IResult ServeFile(string id, TripStore store, string rel, string contentType)
    {
        var trip = store.Get(id);
        if (trip is null) return Results.NotFound();

        var path = Path.Combine(trip.OutputFolder, rel);

        // An empty OutputFolder makes the process's current directory the allowed root.
        var root = Path.GetFullPath(string.IsNullOrEmpty(trip.OutputFolder) ? "." : trip.OutputFolder);
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest();

        if (!File.Exists(path)) return Results.NotFound();

        return Results.File(path, contentType);
    }

    // ── Import existing album ─────────────────────────────────────────────────

    static IResult ValidateAlbum(string folder)
    {
        // Checks that a folder holds a non-empty photos_data.json array and reports how many
        // entries it has.
        var jsonPath = Path.Combine(folder, "photos_data.json");
        if (!File.Exists(jsonPath)) return Results.UnprocessableEntity(new { error = "photos_data.json not found — folder has not been processed yet." });
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            // GetArrayLength throws when the root is not an array, and the catch below reports
            // that as invalid.
            var count = doc.RootElement.GetArrayLength();
            if (count == 0) return Results.UnprocessableEntity(new { error = "photos_data.json is empty." });
            return Results.Ok(new { photos = count });
        }
        catch { return Results.UnprocessableEntity(new { error = "photos_data.json is invalid." }); }
    }

    record ImportBody(string Name, string OutputFolder);

    /// <summary>
    /// Runs the same checks as ValidateAlbum, then registers the folder as a finished trip without
    /// reprocessing it.
    /// </summary>
    static IResult ImportAlbum(ImportBody body, TripStore store)
    {
        var jsonPath = Path.Combine(body.OutputFolder, "photos_data.json");
        if (!File.Exists(jsonPath)) return Results.UnprocessableEntity(new { error = "photos_data.json not found." });
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            if (doc.RootElement.GetArrayLength() == 0) return Results.UnprocessableEntity(new { error = "photos_data.json is empty." });
        }
        catch { return Results.UnprocessableEntity(new { error = "photos_data.json is invalid." }); }

        // Empty PhotosFolder and TracksFolder mark an imported album; ServeSource returns 404 for
        // such trips.
        var trip = new TripConfig
        {
            Name         = body.Name,
            OutputFolder = body.OutputFolder,
            PhotosFolder = "",
            TracksFolder = "",
            LastExtracted = DateTime.Now,
            Status        = ExtractionStatus.Done,
        };
        return Results.Ok(store.Add(trip));
    }

    // ── Misc ──────────────────────────────────────────────────────────────────

    static IResult BrowseFolder()
    {
        string? selected = null;
        // When a WinForms form is open, the dialog runs on that form's UI thread; Invoke blocks
        // until it closes.
        if (Application.OpenForms.Count > 0)
        {
            Application.OpenForms[0]!.Invoke(() =>
            {
                using var dlg = new FolderBrowserDialog { Description = "Select folder" };
                if (dlg.ShowDialog() == DialogResult.OK) selected = dlg.SelectedPath;
            });
        }
        else
        {
            // With no form, a dedicated STA thread hosts the dialog, since it needs a
            // single-threaded apartment. Join blocks the request until the user closes it.
            var tcs = new TaskCompletionSource<string?>();
            var thread = new Thread(() =>
            {
                using var dlg = new FolderBrowserDialog { Description = "Select folder" };
                tcs.SetResult(dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            selected = tcs.Task.Result;
        }
        // A cancelled dialog yields 204 No Content.
        return selected is not null ? Results.Ok(new { path = selected }) : Results.NoContent();
    }
}
