// Stand-in for Windows Forms, compiled only off Windows, where .NET has none: the console plays the
// tray icon, its menu and the folder dialog. It holds only the members Camino Map calls; on Windows
// the real Windows Forms is used instead.
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { SystemAware }

public enum DialogResult { None, OK, Cancel }

public static class Application
{
    static readonly object _lock = new();
    static BlockingCollection<Action>? _loop;
    static Thread? _loopThread;
    static TaskCompletionSource<string?>? _dialog;
    static bool _endOfInput;

    public static FormCollection OpenForms { get; } = new();

    public static void SetHighDpiMode(HighDpiMode highDpiMode) { }
    public static void EnableVisualStyles() { }
    public static void SetCompatibleTextRenderingDefault(bool defaultValue) { }

    /// <summary>
    /// The message loop: actions posted by Form.Invoke and by the line reader run here, on the
    /// calling thread, until Exit. A line naming a menu item clicks it; an empty line
    /// double-clicks the icon.
    /// </summary>
    public static void Run(ApplicationContext context)
    {
        var loop = _loop = new BlockingCollection<Action>();
        _loopThread = Thread.CurrentThread;
        foreach (var icon in NotifyIcon.All.Where(i => i.Visible))
            Console.WriteLine($"[tray] {icon.Text}: type {string.Join(" or ", icon.ContextMenuStrip?.Items.Where(i => i is not ToolStripSeparator).Select(i => i.Text) ?? [])}, or an empty line to double-click the icon.");
        // Ctrl+C, or the session ending, ends the loop as Exit does.
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        new Thread(ReadInput) { IsBackground = true }.Start();
        OpenForms.Add(new Form());
        foreach (var action in loop.GetConsumingEnumerable()) action();
        OpenForms.Clear();
    }

    static void OnSignal(PosixSignalContext context) { context.Cancel = true; Exit(); }

    public static void Exit() => _loop?.CompleteAdding();

    static void ReadInput()
    {
        for (string? line; (line = Console.ReadLine()) != null;)
        {
            lock (_lock)
                if (_dialog is { } dialog) { _dialog = null; dialog.SetResult(line); continue; }
            Post(() => Click(line));
        }
        // At the end of input the loop keeps running until Exit; a dialog shown now is cancelled.
        lock (_lock) { _endOfInput = true; _dialog?.SetResult(null); _dialog = null; }
    }

    static void Click(string line)
    {
        foreach (var icon in NotifyIcon.All.Where(i => i.Visible).ToList())
        {
            if (line.Length == 0) { icon.OnDoubleClick(); continue; }
            icon.ContextMenuStrip?.Items.FirstOrDefault(i => i.Text == line)?.PerformClick();
        }
    }

    internal static bool Post(Action action)
    {
        try { _loop!.Add(action); return true; }
        catch (InvalidOperationException) { return false; }
    }

    internal static bool OnLoopThread => Thread.CurrentThread == _loopThread;

    /// <summary>The next line typed, or null once input has ended.</summary>
    internal static string? ReadDialogLine()
    {
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
            if (_endOfInput) answer.SetResult(null); else _dialog = answer;
        return answer.Task.Result;
    }
}

public class ApplicationContext : IDisposable
{
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
}

/// <summary>Stands for the console while Run runs; Invoke runs an action on Run's thread.</summary>
public class Form
{
    public void Invoke(Action method)
    {
        if (Application.OnLoopThread) { method(); return; }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Application.Post(() =>
            {
                try { method(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            }))
            throw new ObjectDisposedException(nameof(Form));
        done.Task.GetAwaiter().GetResult();
    }
}

public class FormCollection : List<Form>
{
    public new Form? this[int index] => base[index];
}

public class NotifyIcon : IDisposable
{
    internal static readonly List<NotifyIcon> All = [];

    public NotifyIcon() => All.Add(this);

    public Icon? Icon { get; set; }
    public string Text { get; set; } = "";
    public bool Visible { get; set; }
    public ContextMenuStrip? ContextMenuStrip { get; set; }
    public event EventHandler? DoubleClick;

    internal void OnDoubleClick() => DoubleClick?.Invoke(this, EventArgs.Empty);

    public void Dispose() { Visible = false; All.Remove(this); }
}

public class ContextMenuStrip
{
    public ToolStripItemCollection Items { get; } = new();
}

public class ToolStripItemCollection : List<ToolStripItem>
{
    public ToolStripItem Add(string? text, Image? image, EventHandler? onClick)
    {
        var item = new ToolStripItem { Text = text ?? "" };
        item.Click += onClick;
        Add(item);
        return item;
    }
}

public class ToolStripItem
{
    public string Text { get; set; } = "";
    public event EventHandler? Click;
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class ToolStripSeparator : ToolStripItem;

/// <summary>Prints its Description and takes the next line typed: a path, or an empty line to cancel.</summary>
public class FolderBrowserDialog : IDisposable
{
    public string Description { get; set; } = "";
    public string SelectedPath { get; set; } = "";

    public DialogResult ShowDialog()
    {
        Console.WriteLine($"[dialog] {Description}: type a folder path, or an empty line to cancel.");
        var line = Application.ReadDialogLine();
        if (string.IsNullOrEmpty(line)) return DialogResult.Cancel;
        SelectedPath = line;
        return DialogResult.OK;
    }

    public void Dispose() { }
}
