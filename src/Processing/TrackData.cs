/*
 * Holds one parsed track. Only Name, Date and Points reach the JSON output.
 */
using System.Text.Json.Serialization;
namespace CaminoOnScreen.Processing;
public record TrackPoint(DateTime Time, double Lat, double Lon);
public class TrackData
{
    public string Name { get; set; } = "";
    public string Date { get; set; } = "";
    public double[][] Points { get; set; } = Array.Empty<double[]>();
    [JsonIgnore] public DateTime[] Timestamps { get; set; } = Array.Empty<DateTime>();
    [JsonIgnore] public TrackPoint[] RawPoints { get; set; } = Array.Empty<TrackPoint>();
    /// <summary>
    /// Pairs each [lat, lon] with its timestamp by index; Zip stops at the shorter array.
    /// Interpolate reads only RawPoints.
    /// </summary>
    internal void BuildRawPoints() => RawPoints = Points.Zip(Timestamps, (pt, t) => new TrackPoint(t, pt[0], pt[1])).ToArray();
}
