/*
 * Scans a trip's photo folder and reads each supported image's capture date, position and
 * orientation. Missing positions are filled by interpolating along the trip's GPS tracks, raw
 * files get JPEG previews, and the records are written to photos_data.json in the output folder.
 * RunAsync writes the tracks first, then processes files in parallel up to the configured worker
 * count. Each result is stored at its file's index in the path-sorted list, so output order
 * follows path order. Rotation and hidden flags from the previous photos_data.json are carried
 * over by relative path.
 */
using CaminoOnScreen.Models;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using System.Globalization;
using System.Text.Json;

namespace CaminoOnScreen.Processing;

public class PhotoProcessor
{
    /// <summary>
    /// Extensions are compared lower-cased, so upper-case .JPG or .ARW files match too.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".arw", ".jpg", ".jpeg", ".png"];
    /// <summary>
    /// Raw files get the ImageMagick metadata fallback and a generated preview instead of being
    /// linked directly.
    /// </summary>
    private static readonly string[] RawExtensions = [".arw"];
    /// <summary>
    /// A null naming policy keeps C# property names as JSON keys. WhenWritingDefault drops default
    /// values, so nulls, a Rot of 0 and a Hidden of false are omitted from the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
    };

    private readonly TripConfig _trip;
    /// <summary>
    /// Receives (done, total, message) and is called from thread-pool tasks as well as from
    /// RunAsync itself.
    /// </summary>
    private readonly Action<int, int, string> _progress;

    public PhotoProcessor(TripConfig trip, Action<int, int, string> progress)
    {
        _trip = trip;
        _progress = progress;
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        var previewDir = Path.Combine(_trip.OutputFolder, "previews");
        System.IO.Directory.CreateDirectory(previewDir);

        // Load tracks
        var tracks = TrackProcessor.LoadTracks(_trip.TracksFolder);
        TrackProcessor.WriteTracks(tracks, _trip.OutputFolder);
        // Points are built once here, before any worker starts, so the parallel ProcessPhoto calls
        // only read the shared track list.
        foreach (var t in tracks) t.BuildRawPoints();

        // Collect photo files
        var files = System.IO.Directory.EnumerateFiles(_trip.PhotosFolder, "*.*", SearchOption.AllDirectories)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f)
            .ToList();

        _progress(0, files.Count, "Starting…");

        // Load existing photos for rotation/hidden preservation
        var existing = LoadExisting();

        // Indexed by each file's position in the sorted list, so entries keep path order whichever
        // worker finishes first.
        var results = new PhotoEntry[files.Count];
        // Caps concurrent ProcessPhoto calls at Settings.Workers, which must be positive. With
        // zero, every task waits at WaitAsync until cancellation.
        var semaphore = new SemaphoreSlim(_trip.Settings.Workers);
        var done = 0;

        var tasks = files.Select((filePath, idx) => Task.Run(async () =>
        {
            // A cancellation while waiting throws before the semaphore is taken, so no Release
            // runs for a slot that was never acquired.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                results[idx] = ProcessPhoto(filePath, previewDir, tracks, existing);
                // The counter is shared across workers, so it is incremented with Interlocked.
                // Progress is reported every 50 photos and at the last one, e.g. 120 files give
                // reports at 50, 100 and 120.
                var d = Interlocked.Increment(ref done);
                if (d % 50 == 0 || d == files.Count)
                    _progress(d, files.Count, $"{d} / {files.Count} photos");
            }
            finally
            {
                semaphore.Release();
            }
        }, ct)).ToArray();

        // An exception or cancellation in any task is rethrown here, and photos_data.json is then
        // not written.
        await Task.WhenAll(tasks);
        var entries = results.Where(e => e is not null).ToList();
        WritePhotos(entries);

        _progress(files.Count, files.Count, $"Done — {entries.Count} photos");
    }

    /// <summary>
    /// Builds one photo record: the relative path, a normalised date, a position from EXIF or else
    /// from the tracks, a portrait flag and an image URL. Rot and Hidden are copied from the
    /// previous record with the same path.
    /// </summary>
    private PhotoEntry ProcessPhoto(
        string filePath,
        string previewDir,
        List<TrackData> tracks,
        Dictionary<string, PhotoEntry> existing)
    {
        // The forward-slash relative path is both the key into existing and the stored Path, so it
        // must match what earlier runs wrote.
        var relPath = Path.GetRelativePath(_trip.PhotosFolder, filePath).Replace('\\', '/');
        var fileName = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        existing.TryGetValue(relPath, out var prev);

        // --- EXIF ---
        string? date = null;
        double? lat = null, lon = null;
        bool isPortrait = false;

        // Metadata errors are swallowed, so a file with unreadable EXIF still gets a record, just
        // without a date, position or portrait flag.
        try
        {
            var dirs = ImageMetadataReader.ReadMetadata(filePath);
            var exif = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();

            // Prefers DateTimeOriginal over DateTime and, for each tag, checks the Exif sub-IFD
            // before IFD0.
            date = exif?.GetDescription(ExifDirectoryBase.TagDateTimeOriginal)
                ?? ifd0?.GetDescription(ExifDirectoryBase.TagDateTimeOriginal)
                ?? exif?.GetDescription(ExifDirectoryBase.TagDateTime)
                ?? ifd0?.GetDescription(ExifDirectoryBase.TagDateTime);

            var gps = dirs.OfType<GpsDirectory>().FirstOrDefault();
            var geo = gps?.GetGeoLocation();
            if (geo.HasValue) { lat = geo.Value.Latitude; lon = geo.Value.Longitude; }

            // Orientation: 5-8 are transposed (portrait)
            var orient = ifd0?.GetInt32(ExifDirectoryBase.TagOrientation) ?? 1;
            // With no IFD0 or no orientation tag, orient is 1 and the photo counts as landscape.
            isPortrait = orient is 5 or 6 or 7 or 8;
        }
        catch { }

        // ARW fallback via ImageMagick
        if (date is null && RawExtensions.Contains(ext))
        {
            // Runs only for raw files whose date MetadataExtractor could not find.
            try
            {
                var readSettings = new MagickReadSettings { Format = MagickFormat.Arw };
                using var img = new MagickImage(filePath, readSettings);
                var profile = img.GetExifProfile();
                if (profile != null)
                {
                    // The value's string form goes through the same date normalisation below as
                    // MetadataExtractor's text.
                    date = profile.GetValue(ExifTag.DateTimeOriginal)?.Value?.ToString()
                        ?? profile.GetValue(ExifTag.DateTime)?.Value?.ToString();
                    // Orientation is checked here only if the first pass did not already find
                    // portrait.
                    if (!isPortrait)
                    {
                        var orient = profile.GetValue(ExifTag.Orientation)?.Value;
                        if (orient.HasValue && orient.Value is 5 or 6 or 7 or 8)
                            isPortrait = true;
                    }
                }
            }
            catch { }
        }

        // Normalise EXIF date format "YYYY:MM:DD HH:MM:SS" → "YYYY-MM-DD HH:MM:SS"
        if (date is not null)
            date = date[..10].Replace(':', '-') + date[10..];

        // GPS interpolation from track
        double? finalLat = lat, finalLon = lon;
        // Stays "exif" unless interpolation succeeds, including when neither EXIF nor the tracks
        // yield a position.
        string gpsSource = "exif";

        // Interpolation only fills photos lacking an EXIF position; the time is taken as local and
        // turned to UTC, as track times are.
        if (finalLat is null && date is not null &&
            DateTime.TryParse(date, null, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var dt))
        {
            var gps = TrackProcessor.Interpolate(tracks, dt);
            if (gps.HasValue)
            {
                finalLat = gps.Value.Lat;
                finalLon = gps.Value.Lon;
                gpsSource = "interpolated";
            }
        }

        // Preview JPEG
        string? imgUrl = null;
        if (RawExtensions.Contains(ext))
        {
            // Named by relative path, so raw files of the same name in other subfolders keep their own.
            var previewName = Path.ChangeExtension(relPath, ".jpg");
            var previewPath = Path.Combine(previewDir, previewName);
            // Existing previews are reused, so changed quality or size settings only affect
            // previews generated after the old files are removed.
            if (!File.Exists(previewPath))
            {
                // Mirrors the photo's subfolders, e.g. "day3/a.arw" becomes previews/day3/a.jpg.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(previewPath)!);
                GeneratePreview(filePath, previewPath, ext);
            }
            // GeneratePreview swallows its errors, so the URL is set only if the file now exists.
            // Otherwise ImgUrl is null.
            imgUrl = File.Exists(previewPath) ? "previews/" + previewName : null;
        }
        else
        {
            // JPEG and PNG files get no preview; the URL points at the original under source/.
            imgUrl = "source/" + relPath.Replace('\\', '/');
        }

        // Coordinates are rounded to 6 decimals, about 0.1 m. Rot and Hidden default to 0 and
        // false for new photos, and Orientation is "P" for portrait or "L" for landscape.
        return new PhotoEntry
        {
            Path = relPath,
            FileName = fileName,
            Date = date,
            Lat = finalLat is null ? null : Math.Round(finalLat.Value, 6),
            Lon = finalLon is null ? null : Math.Round(finalLon.Value, 6),
            Source = gpsSource,
            Orientation = isPortrait ? "P" : "L",
            ImgUrl = imgUrl,
            Rot = prev?.Rot ?? 0,
            Hidden = prev?.Hidden ?? false,
        };
    }

    /// <summary>
    /// Decodes the file, applies the EXIF orientation so the JPEG is upright, shrinks it to fit a
    /// square box keeping its aspect ratio, and writes it at the configured quality. Any exception
    /// is ignored.
    /// </summary>
    private void GeneratePreview(string src, string dst, string ext)
    {
        try
        {
            var readSettings = new MagickReadSettings();
            // Without UseRawDecode ImageMagick picks the decoder itself; with it, ARW decoding is
            // forced.
            if (ext == ".arw" && _trip.Settings.UseRawDecode)
                readSettings.Format = MagickFormat.Arw;

            using var img = new MagickImage(src, readSettings);
            img.AutoOrient();

            // The box is 3012 px, or 1506 with HalfSize, e.g. 6000×4000 becomes 3012×2008 or
            // 1506×1004. Images already within the box keep their size.
            var maxSize = (uint)(_trip.Settings.HalfSize ? 1506 : 3012);
            if (img.Width > maxSize || img.Height > maxSize)
                img.Resize(new MagickGeometry(maxSize, maxSize) { IgnoreAspectRatio = false });

            img.Quality = (uint)_trip.Settings.JpegQuality;
            img.Write(dst, MagickFormat.Jpeg);
        }
        catch { }
    }

    /// <summary>
    /// Returns previous records keyed by Path. A missing or unreadable file, or duplicate paths
    /// (ToDictionary throws), give an empty map, so every Rot and Hidden value resets.
    /// </summary>
    private Dictionary<string, PhotoEntry> LoadExisting()
    {
        var path = Path.Combine(_trip.OutputFolder, "photos_data.json");
        if (!File.Exists(path)) return [];
        try
        {
            var list = JsonSerializer.Deserialize<List<PhotoEntry>>(File.ReadAllText(path), JsonOptions) ?? [];
            return list.ToDictionary(e => e.Path);
        }
        catch { return []; }
    }

    private void WritePhotos(List<PhotoEntry> entries)
    {
        var path = Path.Combine(_trip.OutputFolder, "photos_data.json");
        // Writing to a .tmp file and then moving it over the target means readers see either the
        // old JSON or the complete new one, never a half-written file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }
}
