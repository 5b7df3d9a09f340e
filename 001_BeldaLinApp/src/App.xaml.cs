using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using BeldaLin.App.ViewModels;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Watch;

namespace BeldaLin.App;

/// <summary>
/// The program's start: the two headless modes, then one hub per user. A later start hands its
/// command line to the running hub over a named pipe and ends; the running hub raises
/// <see cref="InstanceMessage"/> with it.
/// </summary>
public partial class App : Application
{
    private const string RestoreOnlyArgument = "--restore-only";

    /// <summary>The window's view model, set by the window; its pending settings are written on exit.</summary>
    public static MainViewModel? MainVm { get; set; }

    /// <summary>Raised on the UI thread with the command line a later start handed over.</summary>
    public static event Action<string>? InstanceMessage;

    /// <summary>This start's command line when it holds a play link, until the window takes it.</summary>
    public static string? StartupMessage { get; private set; }

    public static void ConsumeStartupMessage() => StartupMessage = null;

    [STAThread]
    public static int Main(string[] args)
    {
        // Both headless modes run before any Application or AppServices is built.
        if (args.Contains(RestoreOnlyArgument, StringComparer.OrdinalIgnoreCase)) return RestoreOnlyHost.Run(args);
        if (WatcherMode.IsRequested(args)) return WatcherMode.Run();

        var mutexName = SingleInstanceNames.PerUser(WindowsIdentity.GetCurrent().User?.Value ?? string.Empty);
        // The pipe takes the mutex's name without its "Local\" namespace, so it too is per user.
        var pipeName = mutexName[(mutexName.IndexOf('\\') + 1)..];
        var message = InstanceMessageParser.Compose(args);
        using var mutex = new Mutex(true, mutexName, out var first);
        if (!first)
        {
            SendToRunningHub(pipeName, message);
            return 0;
        }

        if (InstanceMessageParser.Parse(message).Kind == InstanceCommandKind.PlayLink) StartupMessage = message;
        var app = new App();
        app.InitializeComponent();
        using var stop = new CancellationTokenSource();
        _ = Task.Run(() => ListenAsync(pipeName, app, stop.Token));
        var code = app.Run();
        stop.Cancel();
        mutex.ReleaseMutex();
        return code;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The default theme's brushes, before any page is built; saved settings may change it.
        Themes.ThemeManager.Apply(Themes.ThemeManager.DefaultId, BeldaLin.Core.Theming.ThemeMode.Dark);
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        MainVm?.FlushPendingSettings();
        // The Beta Lab's view model owns its services: the lobby puts back the plan it downshifted.
        MainVm?.BetaLabVm.Dispose();
        base.OnExit(e);
    }

    private static void SendToRunningHub(string pipeName, string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            // Windows gives the foreground to this start, not to the running hub: pass it on, so the
            // hub's Activate brings its window forward instead of flashing its taskbar button.
            if (GetNamedPipeServerProcessId(client.SafePipeHandle, out var hubProcessId)) AllowSetForegroundWindow(hubProcessId);
            client.Write(Encoding.UTF8.GetBytes(message));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The running hub is not listening (yet); this start just ends.
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    private static async Task ListenAsync(string pipeName, App app, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server, Encoding.UTF8);
                var message = await reader.ReadToEndAsync(token);
                _ = app.Dispatcher.BeginInvoke(() => InstanceMessage?.Invoke(message));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A start that broke off mid-message; wait for the next one.
            }
        }
    }
}
