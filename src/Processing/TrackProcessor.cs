/*
 * Reads GPS tracks from .tcx files, writes them as tracks_data.json, and estimates a position for
 * a photo's timestamp by linear interpolation. LoadTracks passes every .tcx file in a folder to
 * ParseTcx, which keeps only trackpoints with a time, latitude and longitude, sorted by time.
 * Interpolate reads TrackData.RawPoints, which ParseTcx leaves empty, so BuildRawPoints must run
 * on each track first.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace CaminoOnScreen.Processing;

public static class TrackProcessor
{
    static readonly XNamespace Tcx = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2";

    public static List<TrackData> LoadTracks(string tracksFolder)
    {
        var results = new List<TrackData>();
        if (!Directory.Exists(tracksFolder)) return results;
        foreach (var file in Directory.EnumerateFiles(tracksFolder, "*.tcx").OrderBy(f => f))
        {
            // A file that fails to load or parse is dropped silently, so the result can hold fewer
            // tracks than there are files.
            try { results.Add(ParseTcx(file)); } catch { /* skip bad files */ }
        }
        return results;
    }

    public static void WriteTracks(List<TrackData> tracks, string outputFolder)
    {
        var path = Path.Combine(outputFolder, "tracks_data.json");
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        File.WriteAllText(path, JsonSerializer.Serialize(tracks, options));
    }

    static TrackData ParseTcx(string file)
    {
        var doc = XDocument.Load(file);
        var points = new List<TrackPoint>();

        foreach (var tp in doc.Descendants(Tcx + "Trackpoint"))
        {
            var timeEl = tp.Element(Tcx + "Time");
            var posEl  = tp.Element(Tcx + "Position");
            if (timeEl == null || posEl == null) continue;

            var latEl = posEl.Element(Tcx + "LatitudeDegrees");
            var lonEl = posEl.Element(Tcx + "LongitudeDegrees");
            if (latEl == null || lonEl == null) continue;

            // Timestamps keep their stated kind, so a trailing Z stays UTC. Coordinates parse with
            // the invariant culture, so a decimal point works in any locale. A point that fails
            // any parse is skipped.
            if (DateTime.TryParse(timeEl.Value, null, DateTimeStyles.RoundtripKind, out var time)
                && double.TryParse(latEl.Value, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(lonEl.Value, CultureInfo.InvariantCulture, out var lon))
            {
                points.Add(new TrackPoint(time, lat, lon));
            }
        }

        points.Sort((a, b) => a.Time.CompareTo(b.Time));

        var name = Path.GetFileName(file);
        var date = points.Count > 0 ? points[0].Time.ToString("yyyy-MM-dd") : "";

        return new TrackData
        {
            Name = name,
            Date = date,
            Points = points.Select(p => new[] { p.Lat, p.Lon }).ToArray(),
            Timestamps = points.Select(p => p.Time).ToArray(),
        };
    }

    /// <summary>Returns interpolated (lat, lon) or null if no track covers the timestamp.</summary>
    public static (double Lat, double Lon)? Interpolate(IEnumerable<TrackData> tracks, DateTime photoTime)
    {
        TrackPoint? before = null, after = null;
        foreach (var track in tracks)
        {
            var pts = track.RawPoints;
            // The first track whose time range contains the photo time wins; later tracks are not
            // checked.
            if (pts.Length == 0 || photoTime < pts[0].Time || photoTime > pts[^1].Time) continue;

            // Binary search narrows to the bracketing pair.
            int lo = 0, hi = pts.Length - 1;
            // The loop keeps pts[lo].Time <= photoTime <= pts[hi].Time until the two indices are
            // adjacent. A one-point track skips the loop with lo = hi = 0.
            while (lo < hi - 1)
            {
                int mid = (lo + hi) / 2;
                if (pts[mid].Time <= photoTime) lo = mid; else hi = mid;
            }
            before = pts[lo]; after = pts[hi]; break;
        }

        if (before == null || after == null) return null;

        var span = (after.Time - before.Time).TotalSeconds;
        // Example: before at 10:00:00 with lat 42.0 and after at 10:00:10 with lat 42.1; a photo
        // at 10:00:04 gives frac 0.4 and lat 42.04. A near-zero span returns the earlier point.
        var frac = span < 0.001 ? 0.0 : (photoTime - before.Time).TotalSeconds / span;
        frac = Math.Clamp(frac, 0.0, 1.0);
        return (before.Lat + frac * (after.Lat - before.Lat), before.Lon + frac * (after.Lon - before.Lon));
    }
}
