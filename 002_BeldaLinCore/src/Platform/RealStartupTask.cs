using System.Runtime.Versioning;
using System.Security.Principal;
using BeldaLin.Core.Abstractions;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IStartupTask over a Task Scheduler task that starts the program minimized, with its full
/// rights, when the current user signs in.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealStartupTask : IStartupTask
{
    public const string TaskName = "AldaBex Hub";

    /// <summary>The install folder the installer records (HKLM\SOFTWARE\AldaBex Hub, InstallPath), or null.</summary>
    public static string? ReadInstallPath()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\AldaBex Hub");
            return key?.GetValue("InstallPath") as string;
        }
        catch { return null; }
    }

    /// <summary>The program path the task starts.</summary>
    public string? GetCommand()
    {
        using var service = new TaskService();
        using var task = service.GetTask(TaskName);
        return task?.Definition.Actions.OfType<ExecAction>().FirstOrDefault()?.Path;
    }

    /// <summary>Creates the task, or replaces one of the same name.</summary>
    public bool Enable(string exePath)
    {
        string user = WindowsIdentity.GetCurrent().Name;
        using var service = new TaskService();
        using var definition = service.NewTask();
        definition.RegistrationInfo.Description = "Starts AldaBex Hub when you sign in.";
        definition.Principal.UserId = user;
        definition.Principal.LogonType = TaskLogonType.InteractiveToken;
        definition.Principal.RunLevel = TaskRunLevel.Highest;
        definition.Triggers.Add(new LogonTrigger { UserId = user });
        definition.Actions.Add(new ExecAction(exePath, "--minimized", Path.GetDirectoryName(exePath)));
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        definition.Settings.ExecutionTimeLimit = TimeSpan.Zero;
        using var registered = service.RootFolder.RegisterTaskDefinition(TaskName, definition);
        return registered != null;
    }

    /// <summary>True when no task is left.</summary>
    public bool Disable()
    {
        using var service = new TaskService();
        service.RootFolder.DeleteTask(TaskName, exceptionOnNotExists: false);
        using var left = service.GetTask(TaskName);
        return left == null;
    }
}
