/*
 * Starts the local web server on a thread-pool task and runs a tray icon on the STA main thread,
 * both sharing one CancellationTokenSource. The tray menu opens pages in the default browser or
 * stops the app. Stopping cancels the token and ends the message loop, after which Main waits up
 * to five seconds for the server to finish.
 */
namespace CaminoOnScreen;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using CancellationTokenSource cts = new();
        TripStore store = new();

        // Start the Kestrel host on a background thread with its own async context
        Task serverTask = Task.Run(() => WebHost.RunAsync(cts.Token, store));

        // Run the WinForms tray on the main thread with ApplicationContext
        Application.Run(new TrayApplicationContext(cts));

        // Shut down gracefully when the tray exits
        cts.Cancel();
        // Returns false after five seconds without throwing, but a faulted server task makes Wait
        // throw an AggregateException.
        serverTask.Wait(TimeSpan.FromSeconds(5));
    }
}

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly CancellationTokenSource _cts;

    public TrayApplicationContext(CancellationTokenSource cts)
    {
        this._cts = cts;
        ContextMenuStrip menu = new();
        // Opens the trips page directly. Double-click and start-up open "/", which the server
        // redirects to /trips.html.
        menu.Items.Add("Trips", null, (_, _) => OpenBrowser("/trips.html"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Stop", null, (_, _) => ExitApp());

        this._tray = new NotifyIcon
        {
            Icon = LoadIcon() ?? System.Drawing.SystemIcons.Application,
            Text = "Camino Map",
            Visible = true,
            ContextMenuStrip = menu
        };

        this._tray.DoubleClick += (_, _) => OpenBrowser("/");

        // The server task was only just started, so the browser may open before Kestrel is
        // listening.
        OpenBrowser("/");
    }

    /// <summary>
    /// Returns null if the PNG cannot be turned into an icon, and the constructor then falls back
    /// to the stock application icon.
    /// </summary>
    private static System.Drawing.Icon? LoadIcon()
    {
        try
        {
            using MemoryStream ms = new(EmbeddedAssets.IconPng);
            using System.Drawing.Bitmap bmp = new(ms);
            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }
        catch { return null; }
    }

    /// <summary>
    /// The port must match the URL WebHost listens on.
    /// </summary>
    internal static void OpenBrowser(string path = "/")
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "http://localhost:8000" + path,
            UseShellExecute = true
        });
    }

    private void ExitApp()
    {
        // Hiding the icon first removes it from the notification area at once.
        _tray.Visible = false;
        _cts.Cancel();
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tray.Dispose();
        base.Dispose(disposing);
    }
}
