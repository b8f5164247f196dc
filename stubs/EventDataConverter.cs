// Stand-in for the EventData converter that the served Microsoft.Azure.Functions.Worker.Extensions.EventHubs
// (5.1.0) lacks: turns the host's collection model binding data, each item an event's AMQP message,
// into the EventData[] of an Event Hub trigger. Compiled into the worker, which runs it at start.
using System.Linq;
using System.Threading.Tasks;
using Azure.Core.Amqp;
using Azure.Messaging.EventHubs;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Converters;
using Microsoft.Azure.Functions.Worker.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ESP32Proto001
{
    public class EventDataConverter : IInputConverter, IAutoConfigureStartup
    {
        public ValueTask<ConversionResult> ConvertAsync(ConverterContext context)
        {
            if (context.TargetType != typeof(EventData[]) || !(context.Source is CollectionModelBindingData batch)
                || batch.ModelBindingData.Any(data => data.Source != "AzureEventHubsEventData"))
            {
                return new ValueTask<ConversionResult>(ConversionResult.Unhandled());
            }
            var events = batch.ModelBindingData.Select(data => new EventData(AmqpAnnotatedMessage.FromBytes(data.Content))).ToArray();
            return new ValueTask<ConversionResult>(ConversionResult.Success(events));
        }

        public void Configure(IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureServices(services => services.Configure<WorkerOptions>(options => options.InputConverters.Register<EventDataConverter>()));
        }
    }
}
