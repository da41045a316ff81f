/*
 * Extraction options and their defaults; Workers is one less than the processor count, but at
 * least one.
 */
namespace CaminoOnScreen.Processing;

public class ExtractionSettings
{
    public bool UseRawDecode  { get; set; } = true;
    public int JpegQuality    { get; set; } = 88;
    public bool HalfSize      { get; set; } = false;
    public int Workers        { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);
}
