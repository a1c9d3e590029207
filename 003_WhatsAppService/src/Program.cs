/*
 * Builds a generic host, lets it run as a Windows service under a fixed name, registers the worker
 * that supervises the Node process, and blocks in Run until shutdown.
 */
using CYLATOR.WhatsAppService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Configure Windows Service options
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "CYLATOR WhatsApp Service";
        });

        // Register the background worker service
        builder.Services.AddHostedService<WhatsAppProcessWorker>();

        var host = builder.Build();
        // Shutting down cancels the worker's stopping token.
        host.Run();
    }
}
