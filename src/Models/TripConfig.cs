namespace CaminoOnScreen.Models;
public class TripConfig
{
    /// <summary>
    /// The first eight hex characters of a new GUID, short enough for URLs like
    /// /api/trips/{id}/rotate.
    /// </summary>
    public string Id          { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name        { get; set; } = "";
    public string PhotosFolder { get; set; } = "";
    public string TracksFolder { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    public bool UseRawDecode  { get; set; } = true;
    public int JpegQuality    { get; set; } = 88;
    public bool HalfSize      { get; set; } = false;
    /// <summary>
    /// Leaves one core free for the web server, but never goes below one worker.
    /// </summary>
    public int Workers        { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

    public DateTime? LastExtracted { get; set; }

    /// <summary>
    /// Status, Progress, Total and StatusMessage describe the extraction run while it is in
    /// progress.
    /// </summary>
    public ExtractionStatus Status { get; set; }
    public int Progress            { get; set; }
    public int Total               { get; set; }
    public string? StatusMessage   { get; set; }
}
