/*
 * EF Core model for a single-trip SQLite file. TripConfig is keyed by Id, Settings is stored as
 * columns of the same row, and the live status fields stay out of the database.
 */
using CaminoOnScreen.Models;
using Microsoft.EntityFrameworkCore;

namespace CaminoOnScreen;

internal class TripContext(DbContextOptions<TripContext> options) : DbContext(options)
{
    public DbSet<TripConfig> Trips => Set<TripConfig>();

    protected override void OnModelCreating(ModelBuilder m)
    {
        var e = m.Entity<TripConfig>();
        e.HasKey(t => t.Id);
        e.ComplexProperty(t => t.Settings);
        e.Ignore(t => t.Status);
        e.Ignore(t => t.Progress);
        e.Ignore(t => t.Total);
        e.Ignore(t => t.StatusMessage);
    }
}
