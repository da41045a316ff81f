/*
 * Holds one photo's record in photos_data.json. Its short JSON keys come from attributes, so they
 * stay the same whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace CaminoOnScreen.Models;

public class PhotoEntry
{
    [JsonPropertyName("p")]   public string Path { get; set; } = "";
    [JsonPropertyName("f")]   public string FileName { get; set; } = "";
    [JsonPropertyName("d")]   public string? Date { get; set; }
    [JsonPropertyName("lat")] public double? Lat { get; set; }
    [JsonPropertyName("lon")] public double? Lon { get; set; }
    [JsonPropertyName("s")]   public string Source { get; set; } = "exif";
    [JsonPropertyName("o")]   public string Orientation { get; set; } = "L";
    /// <summary>
    /// Rotation in degrees; the rotate endpoint keeps it in 0–359.
    /// </summary>
    [JsonPropertyName("rot")] public int Rot { get; set; }
    [JsonPropertyName("hidden")] public bool Hidden { get; set; }
    [JsonPropertyName("img")] public string? ImgUrl { get; set; }
}
