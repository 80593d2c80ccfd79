using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;

namespace ShadowBoardDesigner.Services;

internal sealed class LibreCadDocumentMonitor : IDisposable
{
    private const uint EventObjectNameChange = 0x800C;
    private const uint OutOfContext = 0x0000;
    private const uint SkipOwnProcess = 0x0002;
    private const int ObjectClient = -4;
    private const uint GetRoot = 2;

    /// <summary>
    /// Signature must match the WINEVENTPROC layout so user32 can call back into managed code.
    /// </summary>
    private delegate void WindowEvent(IntPtr hook, uint kind, IntPtr window, int objectId, int childId, uint thread, uint time);
    private readonly WindowEvent _callback;
    private readonly Action<int, string> _changed;
    private IntPtr _hook;

    internal LibreCadDocumentMonitor(Action<int, string> changed)
    {
        _changed = changed;
        // The delegate is held in a field so the garbage collector cannot reclaim it while user32
        // still calls it through the hook.
        _callback = OnWindowEvent;
        // Listens only for name changes, outside this process, across all processes and threads;
        // callbacks arrive on this thread's message loop.
        _hook = SetWinEventHook(EventObjectNameChange, EventObjectNameChange, IntPtr.Zero,
            _callback, 0, 0, SkipOwnProcess | OutOfContext);
        if (_hook == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "LibreCAD-Dokumentwechsel konnten nicht überwacht werden.");
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module,
        WindowEvent callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maximum);

    private void OnWindowEvent(IntPtr hook, uint kind, IntPtr window, int objectId,
        int childId, uint thread, uint time)
    {
        // Only the window itself or its client area counts; child objects and events after Dispose
        // are ignored.
        if (_hook == IntPtr.Zero || (objectId != 0 && objectId != ObjectClient) || childId != 0 || window == IntPtr.Zero)
            return;
        GetWindowThreadProcessId(window, out var processId);
        try
        {
            // The process may already have exited, which throws ArgumentException and ends up in
            // the catch below.
            using var process = Process.GetProcessById(unchecked((int)processId));
            // Only top-level windows of a process named LibreCAD pass; inner windows also change
            // names.
            if (!string.Equals(process.ProcessName, "LibreCAD", StringComparison.OrdinalIgnoreCase)
                || GetAncestor(window, GetRoot) != window)
                return;
            // One extra character leaves room for the terminating null that GetWindowText writes.
            var title = new StringBuilder(GetWindowTextLength(window) + 1);
            GetWindowText(window, title, title.Capacity);
            if (!title.ToString().StartsWith("LibreCAD", StringComparison.OrdinalIgnoreCase))
                return;
            // The title is handed on unparsed together with the process id, so callers can tell
            // instances apart.
            _changed(unchecked((int)processId), title.ToString());
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Trace.TraceInformation("LibreCAD-Fensterwechsel nicht mehr verfügbar: {0}", exception.Message);
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing, and clearing the handle makes late callbacks return early.
        if (_hook == IntPtr.Zero)
            return;
        UnhookWinEvent(_hook);
        _hook = IntPtr.Zero;
    }
}
