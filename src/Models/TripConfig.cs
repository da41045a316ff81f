/*
 * Holds the settings and extraction state for one trip; PhotoApi reads and rewrites
 * photos_data.json inside OutputFolder.
 */
namespace CaminoOnScreen.Models;
public partial class TripConfig
{
    /// <summary>
    /// The default id is the first 8 hex digits of a new GUID in hyphen-free form.
    /// </summary>
    public string Id          { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name        { get; set; } = "";
    public string PhotosFolder { get; set; } = "";
    public string TracksFolder { get; set; } = "";
    public string OutputFolder { get; set; } = "";

    public DateTime? LastExtracted { get; set; }

    public ExtractionStatus Status { get; set; }
    public int Progress            { get; set; }
    public int Total               { get; set; }
    public string? StatusMessage   { get; set; }
}
