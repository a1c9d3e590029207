/*
 * Test helpers that boot the bridge in process with overriding settings, then wait for the print
 * job a request produces in a queue's capture folder. Tests run one at a time because several
 * print to the same queue, and CaptureJob tells jobs apart only by which files are new.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the bridge in memory with extra settings laid over its own, and reads the jobs that the
/// CUPS stand-in (stubs/printers/setup.sh) captures.
/// </summary>
internal static class BridgeHost
{
    /// <summary>
    /// Keys added here come after the app's own configuration sources, so they override them.
    /// </summary>
    public static WebApplicationFactory<Program> Start(params (string Key, string? Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, configuration) =>
            configuration.AddInMemoryCollection(settings.Select(setting => new KeyValuePair<string, string?>(setting.Key, setting.Value)))));

    public static async Task<byte[]> CaptureJob(string queue, Func<Task> print)
    {
        string folder = Path.Combine(Environment.GetEnvironmentVariable("CYLATOR_CAPTURE_DIR") ?? "/tmp/cylator-printers", queue);
        // A snapshot is taken first so files from earlier runs are not mistaken for this job; the
        // folder must already exist.
        var before = Directory.GetFiles(folder).ToHashSet();
        await print();
        // Polls every 100 ms for up to 150 tries, about 15 seconds. Once a new file appears, it
        // waits 300 ms more so the writer can finish before the bytes are read.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            string? job = Directory.GetFiles(folder).FirstOrDefault(file => !before.Contains(file));
            if (job != null)
            {
                await Task.Delay(300);
                return File.ReadAllBytes(job);
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"No job reached {queue}.");
    }
}
