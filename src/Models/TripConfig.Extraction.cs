/*
 * Defines extraction run states and adds extraction settings to TripConfig.
 */
using CaminoOnScreen.Processing;

namespace CaminoOnScreen.Models;

public enum ExtractionStatus { Idle, Running, Done, Failed }

public partial class TripConfig
{
    public ExtractionSettings Settings    { get; set; } = new();
}
