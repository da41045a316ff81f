/*
 * Builds and runs the local ASP.NET Core server on port 8000 until the token is cancelled. It
 * registers the shared TripStore for endpoints and writes enums as strings in JSON. It also serves
 * the map folder next to the executable under /map when that folder exists, serves the embedded
 * page and icon, and registers the trip and photo API routes.
 */
using CaminoOnScreen.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CaminoOnScreen;

public static class WebHost
{
    private static string MapDir => Path.Combine(AppContext.BaseDirectory, "map");

    public static async Task RunAsync(CancellationToken ct, TripStore store)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            EnvironmentName = Environments.Production   // suppress dev-only features
        });

        // With no logging providers, nothing is written to the console or debug output.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://localhost:8000");

        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(
                new System.Text.Json.Serialization.JsonStringEnumConverter()));

        builder.Services.AddSingleton(store);
        builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
            p.WithOrigins("http://localhost:8000")
             .AllowAnyMethod()
             .AllowAnyHeader()));

        var app = builder.Build();
        app.UseCors();

        // Checked once at start-up, so a map folder created later is not served until restart.
        if (Directory.Exists(MapDir))
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(MapDir),
                RequestPath = "/map"
            });

        app.MapGet("/trips.html", () => Results.Text(EmbeddedAssets.TripsHtml, "text/html"));
        app.MapGet("/icon-camino-map.png", () => Results.File(EmbeddedAssets.IconPng, "image/png"));
        app.MapGet("/", () => Results.Redirect("/trips.html"));

        TripsApi.Map(app);
        PhotoApi.Map(app);

        await app.RunAsync(ct);
    }
}
