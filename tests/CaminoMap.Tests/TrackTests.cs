/*
 * Tests the track code directly, without the web host. Interpolate places a time on the first
 * track whose points bracket it, and LoadTracks reads each .tcx file in a folder into time-sorted
 * points. Host serves only for its folder and TCX-building helpers.
 */
using CaminoOnScreen.Processing;

namespace CaminoMap.Tests;

/// <summary>How tracks are read from .tcx files and how a photo's time places it on them.</summary>
public class TrackTests
{
    /// <summary>
    /// Builds a track from (second, lat, lon) triples, with seconds counted from At(0), 2024-05-01
    /// 10:00:00 UTC.
    /// </summary>
    static TrackData Track(params (int Second, double Lat, double Lon)[] points) => new()
    {
        RawPoints = [.. points.Select(p => new TrackPoint(At(p.Second), p.Lat, p.Lon))],
    };

    static DateTime At(int second) => new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc).AddSeconds(second);

    [Fact]
    public void InterpolateBlendsTheBracketingPointsOfTheFirstCoveringTrack()
    {
        // The first track spans seconds 100 to 200 and misses 15. The second spans 0 to 20 and
        // brackets 15 between (10, 42, -9) and (20, 43, -8), halfway, giving (42.5, -8.5). The
        // third also covers 15, but the earliest covering track wins.
        TrackData[] tracks = [Track((100, 0, 0), (200, 1, 1)), Track((0, 40, 0), (10, 42, -9), (20, 43, -8)), Track((0, 50, 50), (20, 51, 51))];

        Assert.Equal((42.5, -8.5), TrackProcessor.Interpolate(tracks, At(15)));
        // A time before every track, or an empty track, gives null, and two points at the same
        // instant give the first point's position, (7, 8).
        Assert.Null(TrackProcessor.Interpolate(tracks, At(-1)));
        Assert.Null(TrackProcessor.Interpolate([Track()], At(0)));
        Assert.Equal((7.0, 8.0), TrackProcessor.Interpolate([Track((0, 7, 8), (0, 9, 9))], At(0)));
    }

    [Fact]
    public void TcxPointsAreSortedByTimeAndIncompleteOnesOrBadFilesDropped()
    {
        var folder = Host.Folder("tracks");
        // The points are listed out of time order, and two are incomplete: one lacks a position
        // and one lacks a time.
        File.WriteAllText(Path.Combine(folder, "a.tcx"), Host.Tcx(
            Host.Point("2024-05-02T10:00:20Z", 43, -8) + Host.Point("2024-05-01T23:59:00Z", 42, -9)
            + "<Trackpoint><Time>2024-05-01T10:00:10Z</Time></Trackpoint>"
            + "<Trackpoint><Position><LatitudeDegrees>1</LatitudeDegrees><LongitudeDegrees>1</LongitudeDegrees></Position></Trackpoint>"));
        File.WriteAllText(Path.Combine(folder, "b.tcx"), "<not a track");

        // b.tcx is not well-formed XML and yields no track, so exactly one track is loaded.
        var track = Assert.Single(TrackProcessor.LoadTracks(folder));

        // The name is the file name, and the date is that of the earlier point,
        // 2024-05-01T23:59:00Z, even though it is listed second.
        Assert.Equal(("a.tcx", "2024-05-01"), (track.Name, track.Date));
        // Only the two complete points remain, sorted by time, as [lat, lon] pairs.
        Assert.Equal([[42, -9], [43, -8]], track.Points);
    }
}
