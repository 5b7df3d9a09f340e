/*
 * Reports each foreground-window change to a callback. Start removes any earlier hook and starts a
 * background thread that installs the hook and pumps messages. It then blocks until that thread
 * signals whether the install worked. Stop posts WM_QUIT to the thread, which ends the loop and
 * unhooks, and waits up to two seconds for it. _gate serialises Start and Stop, and the callback
 * is cleared first so late events are dropped.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>
/// IForegroundHook over SetWinEventHook(EVENT_SYSTEM_FOREGROUND), out of context, on a thread
/// of its own that pumps messages so the events arrive; the callback runs on that thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealForegroundHook : IForegroundHook
{
    private const uint EventSystemForeground = 0x0003;
    private const uint WinEventOutOfContext = 0x0000;
    private const uint WmQuit = 0x0012;

    /// <summary>
    /// Matches the native WinEvent callback signature.
    /// </summary>
    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    /// <summary>
    /// Mirrors the native MSG layout that GetMessageW fills and Translate/Dispatch pass back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref Msg msg);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool PostThreadMessageW(uint thread, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    private readonly object _gate = new();
    // Held in a field so the collector never frees the delegate native code still calls.
    private readonly WinEventProc _proc;
    /// <summary>
    /// Read on the hook thread without the lock; null while stopped.
    /// </summary>
    private Action<nint>? _callback;
    private Thread? _thread;
    /// <summary>
    /// Written by the hook thread before it signals ready, then used by StopLocked to post WM_QUIT.
    /// </summary>
    private uint _threadId;

    public RealForegroundHook() => _proc = OnWinEvent;

    public bool Start(Action<nint> onForegroundChanged)
    {
        lock (_gate)
        {
            // A running hook is replaced, not joined by a second one.
            StopLocked();
            _callback = onForegroundChanged;
            bool installed = false;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // PostThreadMessageW needs the native id of the thread that owns the queue, so it
                // is taken on that thread.
                _threadId = GetCurrentThreadId();
                // Process and thread 0 watch every process, and the events arrive through this
                // thread's message loop.
                nint hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, _proc, 0, 0, WinEventOutOfContext);
                installed = hook != nint.Zero;
                // Signalled before the loop, so Start learns the result whether or not the install
                // worked.
                ready.Set();
                if (!installed) return;
                try
                {
                    // GetMessageW returns 0 for WM_QUIT and -1 on error, and either ends the loop.
                    while (GetMessageW(out Msg msg, nint.Zero, 0, 0) > 0)
                    {
                        TranslateMessage(ref msg);
                        DispatchMessageW(ref msg);
                    }
                }
                finally { UnhookWinEvent(hook); }
            }) { IsBackground = true, Name = "Focus Lock foreground hook" };
            thread.Start();
            // installed is set before ready, so reading it after Wait sees the thread's value.
            ready.Wait();
            // A thread whose install failed has already returned and is not kept.
            if (installed) _thread = thread;
            return installed;
        }
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    public void Dispose() => Stop();

    private void StopLocked()
    {
        _callback = null;
        if (_thread is null) return;
        PostThreadMessageW(_threadId, WmQuit, nint.Zero, nint.Zero);
        // No join when Stop runs on the hook thread itself, e.g. from the callback, since a thread
        // cannot wait for itself to finish.
        if (Thread.CurrentThread != _thread) _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Every exception from the callback is swallowed here.
        try { _callback?.Invoke(hwnd); }
        catch { /* nothing may unwind into user32 */ }
    }
}
