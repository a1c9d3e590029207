using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CYLATOR.TerminalBridge.Manager;

/// <summary>
/// The states that sc reports as "STATE : n NAME", plus NotInstalled for error 1060 and Unknown
/// for any other answer.
/// </summary>
public enum BridgeServiceState
{
    Unknown,
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused
}

/// <summary>
/// Controls the two Windows services through sc.exe. Each call runs sc once and waits for it;
/// the async start, stop and restart then poll until sc reports the new state or the time limit
/// passes.
/// </summary>
public static class WindowsServiceHelper
{
    public const string BridgeServiceName = "CYLATOR Terminal Bridge";
    public const string WhatsAppServiceName = "CYLATOR WhatsApp Service";
    private const string BridgeExeName = "CYLATOR.TerminalBridge.exe";
    private const string WhatsAppExeName = "CYLATOR.WhatsAppService.exe";
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(20);

    public static BridgeServiceState GetStatus() => Query(BridgeServiceName);
    public static BridgeServiceState GetWhatsAppServiceStatus() => Query(WhatsAppServiceName);
    public static Task<BridgeServiceState> GetBridgeStatusAsync() => Task.Run(() => Query(BridgeServiceName));
    public static Task<BridgeServiceState> GetWhatsAppStatusAsync() => Task.Run(() => Query(WhatsAppServiceName));

    /// <summary>Registers the bridge to start automatically; false when sc refuses.</summary>
    public static bool InstallService(string exePath) => Install(BridgeServiceName, exePath);

    /// <summary>Stops the bridge, then removes its registration.</summary>
    public static void UninstallService()
    {
        RunSc($"stop \"{BridgeServiceName}\"");
        RunSc($"delete \"{BridgeServiceName}\"");
    }

    public static Task<bool> StartServiceAsync(string? appDirectory = null) => StartAsync(BridgeServiceName, appDirectory, BridgeExeName);
    public static Task<bool> StartWhatsAppServiceAsync(string? appDirectory = null) => StartAsync(WhatsAppServiceName, appDirectory, WhatsAppExeName);
    public static Task<bool> StopServiceAsync() => StopAsync(BridgeServiceName);
    public static Task<bool> StopWhatsAppServiceAsync() => StopAsync(WhatsAppServiceName);

    public static async Task<bool> RestartServiceAsync(string? appDirectory = null)
    {
        await StopServiceAsync();
        return await StartServiceAsync(appDirectory);
    }

    public static async Task<bool> RestartWhatsAppServiceAsync(string? appDirectory = null)
    {
        await StopWhatsAppServiceAsync();
        return await StartWhatsAppServiceAsync(appDirectory);
    }

    /// <summary>
    /// Reads sc's answer to query, start or stop. The STATE line wins; otherwise error 1060 means
    /// the service is not installed.
    /// </summary>
    internal static BridgeServiceState ParseState(string scOutput)
    {
        Match m = Regex.Match(scOutput, @"STATE\s*:\s*(\d+)");
        if (m.Success)
        {
            return m.Groups[1].Value switch
            {
                "1" => BridgeServiceState.Stopped,
                "2" => BridgeServiceState.StartPending,
                "3" => BridgeServiceState.StopPending,
                "4" => BridgeServiceState.Running,
                "5" => BridgeServiceState.ContinuePending,
                "6" => BridgeServiceState.PausePending,
                "7" => BridgeServiceState.Paused,
                _ => BridgeServiceState.Unknown
            };
        }
        return Regex.IsMatch(scOutput, @"FAILED 1060\b") ? BridgeServiceState.NotInstalled : BridgeServiceState.Unknown;
    }

    private static BridgeServiceState Query(string name) => ParseState(RunSc($"query \"{name}\"").Output);

    private static bool Install(string name, string exePath) =>
        RunSc($"create \"{name}\" binPath= \"\\\"{exePath}\\\"\" start= auto").ExitCode == 0;

    /// <summary>
    /// With an install folder, a service that is not registered yet is first registered from its
    /// executable there. A start that sc refuses ends at once, unless the service already runs
    /// (error 1056).
    /// </summary>
    private static async Task<bool> StartAsync(string name, string? appDirectory, string exeName)
    {
        return await Task.Run(() =>
        {
            if (appDirectory != null && Query(name) == BridgeServiceState.NotInstalled && !Install(name, Path.Combine(appDirectory, exeName)))
                return false;
            var (exitCode, output) = RunSc($"start \"{name}\"");
            return exitCode == 0 || output.Contains("FAILED 1056");
        }) && await WaitForStateAsync(name, BridgeServiceState.Running);
    }

    private static async Task<bool> StopAsync(string name)
    {
        await Task.Run(() => RunSc($"stop \"{name}\""));
        return await WaitForStateAsync(name, BridgeServiceState.Stopped);
    }

    private static async Task<bool> WaitForStateAsync(string name, BridgeServiceState wanted)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            BridgeServiceState state = await Task.Run(() => Query(name));
            if (state == wanted) return true;
            // A service that is not installed will never reach the state.
            if (state == BridgeServiceState.NotInstalled || watch.Elapsed > StateTimeout) return false;
            await Task.Delay(500);
        }
    }

    private static (int ExitCode, string Output) RunSc(string arguments)
    {
        var psi = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using Process process = Process.Start(psi)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
