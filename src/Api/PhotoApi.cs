/*
 * Rotates or hides a single photo by rewriting its trip's photos_data.json. Each endpoint hands a
 * small mutation to PatchPhoto, which finds the trip, parses the whole list, changes the first
 * entry with the given path and writes the list back through a temp file under one process-wide
 * lock. The reply carries the new value, or a 404 or 500.
 */
using System.Text.Json;
using CaminoOnScreen.Models;

namespace CaminoOnScreen.Api;

public static class PhotoApi
{
    record RotateRequest(string Path, int Delta);
    record HideRequest(string Path, bool Hidden);
    static readonly object PatchLock = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/trips/{id}/rotate", (string id, RotateRequest req, TripStore store, ILogger<WebApplication> log) =>
        {
            // Only quarter and half turns are accepted; any other delta, including 0 or 270, is
            // rejected before the file is touched.
            if (req.Delta != 90 && req.Delta != -90 && req.Delta != 180 && req.Delta != -180)
                return Results.BadRequest(new { error = "delta must be ±90 or ±180" });
            return PatchPhoto(id, req.Path, store, log, photo =>
            {
                // The double modulo keeps the angle in 0–359 even for negative sums: 0 + -90 gives
                // -90 % 360 = -90, then adding 360 gives 270.
                photo.Rot = ((photo.Rot + req.Delta) % 360 + 360) % 360;
                return new { rot = photo.Rot };
            });
        });

        app.MapPost("/api/trips/{id}/hide", (string id, HideRequest req, TripStore store, ILogger<WebApplication> log) =>
            PatchPhoto(id, req.Path, store, log, photo =>
            {
                photo.Hidden = req.Hidden;
                return new { hidden = photo.Hidden };
            }));
    }

    static IResult PatchPhoto<T>(string id, string photoPath, TripStore store,
        ILogger log, Func<PhotoEntry, T> mutate)
    {
        var trip = store.Get(id);
        if (trip == null) return Results.NotFound(new { error = "trip not found" });

        var jsonPath = Path.Combine(trip.OutputFolder, "photos_data.json");
        if (!File.Exists(jsonPath)) return Results.NotFound(new { error = "photos_data.json missing" });

        // One patch at a time, so none reads the file while another writes it or shares its temp file.
        lock (PatchLock)
        {
            try
            {
                var options = JsonOptions();
                // A null parse result becomes an empty list, which then ends in the
                // photo-not-found reply. Entries are matched by exact path string.
                var photos = JsonSerializer.Deserialize<List<PhotoEntry>>(File.ReadAllText(jsonPath), options) ?? new();
                var photo = photos.FirstOrDefault(p => p.Path == photoPath);
                if (photo == null) return Results.NotFound(new { error = "photo not found" });

                var result = mutate(photo);

                var tmp = jsonPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(photos, options));
                // The real file is replaced only after serialization and the full write to the
                // side file have succeeded.
                File.Move(tmp, jsonPath, overwrite: true);

                return Results.Ok(result);
            }
            catch (Exception e)
            {
                log.LogError(e, "Failed to patch photo {path}", photoPath);
                return Results.Problem("Failed to update photo data");
            }
        }
    }

    static JsonSerializerOptions JsonOptions() => new() { PropertyNamingPolicy = null, WriteIndented = false };
}
