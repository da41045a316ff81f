using CaminoOnScreen.Processing;

namespace CaminoOnScreen.Models;

public enum ExtractionStatus { Idle, Running, Done, Failed }

public class TripConfig
{
    public string           Id            { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string           Name          { get; set; } = "";
    public string           PhotosFolder  { get; set; } = "";
    public string           TracksFolder  { get; set; } = "";
    public string           OutputFolder  { get; set; } = "";
    public ExtractionSettings Settings    { get; set; } = new();
    public DateTime?        LastExtracted { get; set; }
    public ExtractionStatus Status        { get; set; } = ExtractionStatus.Idle;
    public int              Progress      { get; set; }
    public int              Total         { get; set; }
    public string?          StatusMessage { get; set; }
}
