/*
 * Takes batches of IoT hub messages and copies each message's temperature onto a digital twin. For
 * each message it reads the sending device's id and the temperature from the JSON. It then writes
 * that value onto the twin whose id equals the device id. Each event runs in its own try block, so
 * a malformed message or failed update is logged and the loop goes on to the next. The service URL
 * is read once from ADT_SERVICE_URL. One shared HttpClient carries the requests of the client that
 * is built anew for every event.
 */
using Azure.DigitalTwins.Core;
using Azure.Identity;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Azure;
using Azure.Core.Pipeline;
using System;
using Azure.Messaging;
using Azure.Messaging.EventHubs;
using System.Text;
using System.Threading.Tasks;
using Azure.Core;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace ESP32Proto001
{
    public class ESP32ProtoFunction
    {
        /// <summary>
        /// Read once when the class is first used; if the variable is unset this is null, and new
        /// Uri then throws inside the try for every event.
        /// </summary>
        private static readonly string adtInstanceUrl = Environment.GetEnvironmentVariable("ADT_SERVICE_URL");
        /// <summary>
        /// Static so every instance and invocation reuses one connection pool instead of opening a
        /// client per event.
        /// </summary>
        private static readonly HttpClient singletonHttpClientInstance = new HttpClient();
        private readonly ILogger<ESP32ProtoFunction> _logger;

        public ESP32ProtoFunction(ILogger<ESP32ProtoFunction> logger)
        {
            _logger = logger;
        }

        [Function("ESP32ProtoFunction")]
        public async Task Run([EventHubTrigger("iothub-ehub-esp32proto", Connection = "ConnectionString")] EventData[] events)
        {
            // Events are handled one after another; each twin update is awaited before the next
            // event starts.
            foreach (EventData @event in events) {
                try {
                    // Expects a UTF-8 JSON object, e.g.
                    // {"systemProperties":{"iothub-connection-device-id":"dev1"},"body":{"temperature":21.5}}
                    // gives deviceId dev1 and temperature 21.5; a missing section makes the next
                    // indexer throw.
                    JObject body = (JObject)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(@event.Body.ToArray()));
                    string deviceId = (string)body["systemProperties"]["iothub-connection-device-id"];
                    var temperatureTokenVal = body["body"]["temperature"];

                    _logger.LogInformation($"Device:{deviceId} Temperature is:{temperatureTokenVal}");

                    _logger.LogInformation($"Temperature value: {temperatureTokenVal}");
                    var updateTwinData = new JsonPatchDocument();
                    // Converts a number or numeric string, so "21.5" also gives 21.5; a missing
                    // temperature throws and is logged.
                    double temperatureVal = temperatureTokenVal.Value<double>();
                    // A JSON Patch replace needs the target to exist, so the twin must already
                    // have a temperature property.
                    updateTwinData.AppendReplace("/temperature", temperatureVal);
                    _logger.LogInformation("Patch Document: "+updateTwinData);

                       var cred = new ManagedIdentityCredential("https://digitaltwins.azure.net");

                       var adtInstanceEndpointURL = new Uri(adtInstanceUrl);
                       // False leaves interactive browser sign-in out of the credential chain.
                       var credential = new DefaultAzureCredential(false);

                       var client = new DigitalTwinsClient(
                           adtInstanceEndpointURL,
                           credential,
                           new DigitalTwinsClientOptions { Transport = new HttpClientTransport(singletonHttpClientInstance)});

                    // The device id doubles as the twin id, so each device needs a twin with the
                    // same id.
                    await client.UpdateDigitalTwinAsync(deviceId,updateTwinData);
                    _logger.LogInformation("Digital twin updated successfully.");

                } catch (Exception e) {
                    // Only the message is logged, not the stack trace, and the loop continues.
                    _logger.LogError("Error processing event: " + e.Message);
                }

                // Sits after the try block, so it is logged for failed events as well as
                // successful ones.
                _logger.LogInformation("Event Content-Type: {contentType}", @event.ContentType);
            }

            }
        }


    }
