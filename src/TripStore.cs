/*
 * Keeps each trip in its own SQLite file, named by trip Id under the user's application-data
 * folder. It also keeps an in-memory dictionary that holds each trip's live extraction status. The
 * constructor migrates any old trips.json, then loads every .db file. Reads come only from memory
 * under the lock; writes update memory and the file. Status and progress live only in memory,
 * except that a finished extraction stamps LastExtracted in the database.
 */
using CaminoOnScreen.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaminoOnScreen;

public class TripStore
{
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CaminoOnScreen");

    private readonly object _lock = new();
    private readonly Dictionary<string, TripConfig> _runtime = [];

    public TripStore()
    {
        Directory.CreateDirectory(ConfigDir);
        MigrateFromJson();
        foreach (var path in Directory.GetFiles(ConfigDir, "*.db"))
        {
            // An unreadable file is skipped, so one damaged database does not stop the others from
            // loading.
            try
            {
                var id = Path.GetFileNameWithoutExtension(path);
                using var ctx = OpenContext(id);
                var trip = ctx.Trips.FirstOrDefault();
                if (trip is null) continue;
                // Status is not stored, so after a restart a trip counts as Done if it was ever
                // extracted, otherwise Idle.
                trip.Status = trip.LastExtracted is not null ? ExtractionStatus.Done : ExtractionStatus.Idle;
                _runtime[trip.Id] = trip;
            }
            catch { }
        }
    }

    private static void MigrateFromJson()
    {
        var jsonPath = Path.Combine(ConfigDir, "trips.json");
        if (!File.Exists(jsonPath)) return;
        try
        {
            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            };
            var trips = JsonSerializer.Deserialize<List<TripConfig>>(
                File.ReadAllText(jsonPath), opts) ?? [];
            foreach (var trip in trips)
            {
                // Trips that already have a database are left alone, so rerunning the migration
                // does not add a second copy.
                if (File.Exists(Path.Combine(ConfigDir, trip.Id + ".db"))) continue;
                using var ctx = OpenContext(trip.Id);
                if (ctx.Trips.Any()) continue;
                ctx.Trips.Add(trip);
                ctx.SaveChanges();
            }
            // The rename marks the migration as done. If anything above throws, the JSON stays and
            // the migration is retried at the next start.
            File.Move(jsonPath, jsonPath + ".migrated", overwrite: true);
        }
        catch { }
    }

    public IReadOnlyList<TripConfig> All()
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        lock (_lock) return [.. _runtime.Values];
    }

    public TripConfig? Get(string id)
    {
        lock (_lock) return _runtime.GetValueOrDefault(id);
    }

    public TripConfig Add(TripConfig trip)
    {
        // The database is written first, so if SaveChanges throws the trip never enters memory.
        using var ctx = OpenContext(trip.Id);
        ctx.Trips.Add(trip);
        ctx.SaveChanges();
        lock (_lock) _runtime[trip.Id] = trip;
        return trip;
    }

    public bool Update(TripConfig updated)
    {
        lock (_lock)
        {
            if (!_runtime.TryGetValue(updated.Id, out var rt)) return false;
            // The caller's object carries no live status, so it takes the in-memory values before
            // replacing that entry.
            updated.Status = rt.Status;
            updated.Progress = rt.Progress;
            updated.Total = rt.Total;
            updated.StatusMessage = rt.StatusMessage;
            _runtime[updated.Id] = updated;
        }
        using var ctx = OpenContext(updated.Id);
        var existing = ctx.Trips.Find(updated.Id);
        // Memory was already replaced, so a false result here still leaves the update visible
        // until restart.
        if (existing is null) return false;
        ctx.Entry(existing).CurrentValues.SetValues(updated);
        ctx.SaveChanges();
        return true;
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            // Only trips known in memory are deleted, so a stray .db file for an unknown id stays.
            if (!_runtime.Remove(id)) return false;
        }
        var dbPath = Path.Combine(ConfigDir, id + ".db");
        if (File.Exists(dbPath)) File.Delete(dbPath);
        return true;
    }

    public void SetStatus(string id, ExtractionStatus status, int progress = 0, int total = 0, string? msg = null)
    {
        // LastExtracted is stamped in memory under the lock, while the database write happens
        // after the lock is released, so other callers do not wait on file I/O.
        DateTime? extracted = null;
        lock (_lock)
        {
            if (!_runtime.TryGetValue(id, out var t)) return;
            t.Status = status;
            t.Progress = progress;
            t.Total = total;
            t.StatusMessage = msg;
            if (status == ExtractionStatus.Done)
                extracted = t.LastExtracted = DateTime.Now;
        }
        if (extracted.HasValue)
        {
            using var ctx = OpenContext(id);
            var entity = ctx.Trips.Find(id);
            if (entity is not null) { entity.LastExtracted = extracted; ctx.SaveChanges(); }
        }
    }

    private static TripContext OpenContext(string id)
    {
        var dbPath = Path.Combine(ConfigDir, id + ".db");
        // Without pooling the file is closed with the context, so Delete can remove it on Windows.
        var opts = new DbContextOptionsBuilder<TripContext>()
            .UseSqlite($"Data Source={dbPath};Pooling=False")
            .Options;
        var ctx = new TripContext(opts);
        // EnsureCreated builds the schema when the file is first opened, so a new id creates a new
        // file. It does not alter the schema of an existing file.
        ctx.Database.EnsureCreated();
        return ctx;
    }
}
