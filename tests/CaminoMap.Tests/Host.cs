using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CaminoOnScreen;
using ImageMagick;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaminoMap.Tests;

/// <summary>
/// The program's web host on localhost:8000 with its TripStore, as Program starts them, keeping
/// trips in a temporary ApplicationData; and the photos, raw files and tracks the tests feed it.
/// </summary>
public sealed class Host : IDisposable
{
    static readonly string Root = Directory.CreateTempSubdirectory("camino-").FullName;
    public static readonly string ConfigDir = Path.Combine(Root, "config", "CaminoOnScreen");
    readonly CancellationTokenSource _stop = new();
    readonly Task _server;
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://localhost:8000") };

    public Host()
    {
        // ApplicationData follows XDG_CONFIG_HOME on Linux, and only once that folder exists.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        // Photos are taken on local time in Spain, two hours ahead of the tracks' UTC in May.
        Environment.SetEnvironmentVariable("TZ", "Europe/Madrid");
        TimeZoneInfo.ClearCachedData();
        _server = Task.Run(() => WebHost.RunAsync(_stop.Token, new TripStore()));
        for (var tries = 0; ; tries++)
            try { Http.GetAsync("/api/trips").Result.EnsureSuccessStatusCode(); break; }
            catch when (tries < 100) { Thread.Sleep(100); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _server.Wait(TimeSpan.FromSeconds(5));
        Directory.Delete(Root, true);
    }

    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N")[..6], name)).FullName;

    public async Task<string> NewTrip(object trip)
    {
        var created = await (await Http.PostAsJsonAsync("/api/trips", trip)).Content.ReadFromJsonAsync<JsonElement>();
        return created.GetProperty("id").GetString()!;
    }

    public Task<JsonElement> Status(string id) => Http.GetFromJsonAsync<JsonElement>($"/api/trips/{id}/status");

    public async Task<JsonElement> Extract(string id)
    {
        var before = await Status(id);
        Assert.Equal(HttpStatusCode.Accepted, (await Http.PostAsync($"/api/trips/{id}/extract", null)).StatusCode);
        return await Settle(id, before);
    }

    /// <summary>Waits until the run started after <paramref name="before"/> has ended; poke runs on every look.</summary>
    public async Task<JsonElement> Settle(string id, JsonElement before, Action? poke = null)
    {
        string Seen(JsonElement s) => s.GetProperty("last").GetRawText() + s.GetProperty("message").GetRawText();
        for (var until = DateTime.Now.AddSeconds(60); ; await Task.Delay(100))
        {
            poke?.Invoke();
            var status = await Status(id);
            if (status.GetProperty("status").GetString() != "Running" && Seen(status) != Seen(before)) return status;
            Assert.True(DateTime.Now < until, "the extraction did not end");
        }
    }

    /// <summary>A JPEG with the EXIF capture date, orientation and, when given, a northern, western GPS position.</summary>
    public static void Photo(string path, string date, int orientation = 1, (double Lat, double Lon)? gps = null)
    {
        using var image = new MagickImage(MagickColors.SkyBlue, 64, 48);
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.DateTimeOriginal, date);
        exif.SetValue(ExifTag.Orientation, (ushort)orientation);
        if (gps is var (lat, lon))
        {
            static Rational[] Dms(double v) => [new(Math.Floor(v)), new((v - Math.Floor(v)) * 60), new(0)];
            exif.SetValue(ExifTag.GPSLatitude, Dms(lat));
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            exif.SetValue(ExifTag.GPSLongitude, Dms(-lon));
            exif.SetValue(ExifTag.GPSLongitudeRef, "W");
        }
        image.SetProfile(exif);
        image.Orientation = (Orientation)orientation;   // or writing sets the tag from the image's own
        image.Write(path, MagickFormat.Jpeg);
    }

    /// <summary>A minimal DNG (uncompressed 16-bit linear RGB) with its date, which the raw decoder reads as a camera raw.</summary>
    public static void Raw(string path, int width, int height, string date)
    {
        (ushort Tag, ushort Type, uint Count, uint Value)[] entries =
        [
            (254, 4, 1, 0), (256, 4, 1, (uint)width), (257, 4, 1, (uint)height), (258, 3, 1, 16), (259, 3, 1, 1),
            (262, 3, 1, 34892), (273, 4, 1, 0), (277, 3, 1, 3), (278, 4, 1, (uint)height),
            (279, 4, 1, (uint)(width * height * 6)), (284, 3, 1, 1), (306, 2, 20, 0), (50706, 1, 4, 0x401),
        ];
        uint dateAt = 8 + 2 + (uint)entries.Length * 12 + 4, pixelsAt = dateAt + 20;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("II*\0"u8);
        w.Write(8u);
        w.Write((ushort)entries.Length);
        foreach (var e in entries)
        {
            w.Write(e.Tag); w.Write(e.Type); w.Write(e.Count);
            w.Write(e.Tag switch { 273 => pixelsAt, 306 => dateAt, _ => e.Value });
        }
        w.Write(0u);
        w.Write(Encoding.ASCII.GetBytes(date + "\0"));
        for (var i = 0; i < width * height * 3; i++) w.Write((ushort)(i * 97));
    }

    public static string Tcx(string trackpoints) =>
        $"""<TrainingCenterDatabase xmlns="http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2"><Activities><Activity><Lap><Track>{trackpoints}</Track></Lap></Activity></Activities></TrainingCenterDatabase>""";

    public static string Point(string time, double lat, double lon) =>
        FormattableString.Invariant($"<Trackpoint><Time>{time}</Time><Position><LatitudeDegrees>{lat}</LatitudeDegrees><LongitudeDegrees>{lon}</LongitudeDegrees></Position></Trackpoint>");
}
