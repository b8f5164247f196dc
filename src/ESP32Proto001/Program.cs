/*
 * Starts the isolated worker process. It enables debugger support, then builds a host with the
 * Functions worker defaults and adds Application Insights telemetry to it. Run then blocks until
 * the host shuts down.
 */
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace ESP32Proto001
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            FunctionsDebugger.Enable();

            var host = new HostBuilder()
                .ConfigureFunctionsWorkerDefaults().ConfigureServices(services =>
                {
                    services.AddApplicationInsightsTelemetryWorkerService();
                    services.ConfigureFunctionsApplicationInsights();
                })
                .Build();

            host.Run();
        }
    }
}
