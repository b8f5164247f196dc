/*
 * Gives the host a fixed description of the single event-handler function. Its entry point is the
 * string the executor compares against, and it has one raw JSON binding. That binding is an Event
 * Hub trigger input named events, reading the hub named in the trigger attribute through the
 * ConnectionString setting. Its cardinality is Many, so each invocation receives a batch. The
 * auto-startup hook registers this provider as a singleton through the extension method.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker.Core.FunctionMetadata;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Azure.Functions.Worker;
using System.ComponentModel;

namespace ESP32Proto001
{
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public class GeneratedFunctionMetadataProvider : IFunctionMetadataProvider
    {
        /// <summary>
        /// The directory argument is ignored; the result is always a one-element array.
        /// </summary>
        public Task<ImmutableArray<IFunctionMetadata>> GetFunctionMetadataAsync(string directory)
        {
            var result = new List<IFunctionMetadata>();

            // The binding name events must match the handler's parameter name, and EntryPoint must
            // match the executor's ordinal check.
            var functionMetadata = new DefaultFunctionMetadata
            {
                Language = "dotnet-isolated",
                Name = "ESP32ProtoFunction",
                EntryPoint = "ESP32Proto001.ESP32ProtoFunction.Run",
                RawBindings = new List<string>(){"{\"name\":\"events\",\"type\":\"eventHubTrigger\",\"direction\":\"In\",\"properties\":{\"supportsDeferredBinding\":\"True\"},\"eventHubName\":\"iothub-ehub-esp32proto\",\"connection\":\"ConnectionString\",\"cardinality\":\"Many\"}"},
                ScriptFile = "ESP32Proto001.exe"
            };
            result.Add(functionMetadata);

            return Task.FromResult(result.ToImmutableArray());
        }
    }

    public static class WorkerHostBuilderFunctionMetadataProviderExtension
    {
        public static IHostBuilder ConfigureGeneratedFunctionMetadataProvider(this IHostBuilder builder)
        {
          builder.ConfigureServices(s =>
                {
                    s.AddSingleton<IFunctionMetadataProvider, GeneratedFunctionMetadataProvider>();
                });
            // Returns the same builder so registration calls can be chained.
            return builder;
        }
    }

    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public class FunctionMetadataProviderAutoStartup : IAutoConfigureStartup
    {
        public void Configure(IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureGeneratedFunctionMetadataProvider();
        }
    }
}
