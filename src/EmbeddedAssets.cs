/*
 * Loads two resources built into the assembly: the trips page as text and the icon PNG as bytes.
 * Both are read once, when the class is first used. A missing resource throws
 * InvalidOperationException inside the static initialiser, so the first access to either property
 * fails.
 */
using System.IO;
using System.Reflection;

namespace CaminoOnScreen;

internal static class EmbeddedAssets
{
    private static readonly Assembly Assembly = typeof(EmbeddedAssets).Assembly;

    private static string ReadString(string resourceName)
    {
        using Stream stream = Assembly.GetManifestResourceStream(resourceName)
            ?? throw new System.InvalidOperationException($"Embedded resource '{resourceName}' not found.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    private static byte[] ReadBytes(string resourceName)
    {
        using Stream stream = Assembly.GetManifestResourceStream(resourceName)
            ?? throw new System.InvalidOperationException($"Embedded resource '{resourceName}' not found.");
        using MemoryStream ms = new();
        // The manifest stream is copied into memory so the bytes outlive the disposed stream.
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public static string TripsHtml { get; } = ReadString("CaminoMap.EmbeddedAssets.trips.html");
    public static byte[] IconPng { get; } = ReadBytes("CaminoMap.EmbeddedAssets.icon-camino-map.png");
}
