// Stand-in for the Azure Functions host, the Event Hub, Azure Digital Twins and the managed-identity
// endpoint, which can't be had here. It starts the worker as the host does, loads the functions that
// the worker reports and invokes the Event Hub trigger once with the IoT Hub messages of a JSON file,
// while it serves the twins of another JSON file over https on loopback.
// Usage: FunctionsHost <worker output folder> <twins.json> <batch.json>
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Azure.Messaging.EventHubs;
using AzureFunctionsRpcMessages;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var workerDirectory = Path.GetFullPath(args[0]);
var twins = JsonNode.Parse(File.ReadAllText(args[1])).AsObject();
var host = new FunctionsHost(workerDirectory, JsonNode.Parse(File.ReadAllText(args[2])).AsArray());
var token = Guid.NewGuid().ToString("N");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Services.AddGrpc();
builder.Services.AddSingleton(host);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 0, listen => listen.Protocols = HttpProtocols.Http2);
    kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(TrustedCertificate()));
});
var app = builder.Build();
app.MapGrpcService<FunctionsHost>();
// Azure Digital Twins: JSON Patch replace operations on a twin's own properties
app.MapMethods("/digitaltwins/{id}", ["PATCH"], async (string id, HttpRequest request) =>
{
    if (request.Headers.Authorization != "Bearer " + token) return Results.Unauthorized();
    if (twins[id] is not JsonObject twin) return Results.NotFound();
    var patch = (await JsonNode.ParseAsync(request.Body)).AsArray();
    if (patch.Any(op => (string)op["op"] != "replace" || !twin.ContainsKey(Property(op)))) return Results.BadRequest();
    foreach (var op in patch) twin[Property(op)] = op["value"].DeepClone();
    return Results.NoContent();
});
// The managed-identity endpoint that DefaultAzureCredential reaches: hands out the token above
app.MapGet("/msi/token", (string resource) => new { access_token = token, expires_on = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString(), resource, token_type = "Bearer" });
await app.StartAsync();

var grpcUri = app.Urls.First(url => url.StartsWith("http:"));
var https = "https://localhost:" + new Uri(app.Urls.First(url => url.StartsWith("https:"))).Port;
var workerId = Guid.NewGuid().ToString();
var worker = Process.Start(new ProcessStartInfo("mono", $"ESP32Proto001.exe --functions-uri {grpcUri}/ --functions-worker-id {workerId} --functions-request-id {workerId} --functions-grpc-max-message-length {int.MaxValue}")
{
    WorkingDirectory = workerDirectory,
    Environment =
    {
        ["FUNCTIONS_APPLICATION_DIRECTORY"] = workerDirectory,
        ["ADT_SERVICE_URL"] = https,
        ["IDENTITY_ENDPOINT"] = https + "/msi/token",
        ["IDENTITY_HEADER"] = workerId,
    },
});
var ok = await Task.WhenAny(host.Done.Task, worker.WaitForExitAsync()) == host.Done.Task && host.Done.Task.Result;
if (worker.HasExited) Console.WriteLine($"The worker exited with code {worker.ExitCode}.");
else worker.Kill();
foreach (var (id, twin) in twins) Console.WriteLine($"Twin {id}: {twin.ToJsonString()}");
await app.StopAsync();
return ok ? 0 : 1;

static string Property(JsonNode op) => ((string)op["path"]).TrimStart('/');

// Mono trusts the certificate once cert-sync has added it; it is made once and kept, since cert-sync
// drops a trusted certificate when it is handed another one of the same subject.
static X509Certificate2 TrustedCertificate()
{
    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ESP32Proto001");
    var pfx = Path.Combine(folder, "localhost.pfx");
    var pem = Path.ChangeExtension(pfx, "pem");
    if (!File.Exists(pfx))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        Directory.CreateDirectory(folder);
        File.WriteAllText(pem, made.ExportCertificatePem());
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    }
    Process.Start("cert-sync", ["--quiet", "--user", pem]).WaitForExit();
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

// The host's side of the worker's gRPC stream: init, metadata, one load a function, one invocation.
class FunctionsHost(string directory, JsonArray batch) : FunctionRpc.FunctionRpcBase
{
    public readonly TaskCompletionSource<bool> Done = new();

    public override async Task EventStream(IAsyncStreamReader<StreamingMessage> requests, IServerStreamWriter<StreamingMessage> responses, ServerCallContext context)
    {
        async Task<StreamingMessage> Next()
        {
            while (await requests.MoveNext())
            {
                if (requests.Current.RpcLog is not { } log) return requests.Current;
                Console.WriteLine($"[{log.Level}] {log.Message} {log.Exception?.Message}");
            }
            throw new InvalidOperationException("The worker closed the stream.");
        }

        try
        {
            await Next();
            await responses.WriteAsync(new() { WorkerInitRequest = new() { HostVersion = "4", WorkerDirectory = directory, FunctionAppDirectory = directory } });
            Check((await Next()).WorkerInitResponse.Result, "Init");
            await responses.WriteAsync(new() { FunctionsMetadataRequest = new() { FunctionAppDirectory = directory } });
            var functions = (await Next()).FunctionMetadataResponse.FunctionMetadataResults;
            foreach (var function in functions)
            {
                Console.WriteLine($"Function {function.Name} ({function.EntryPoint}): {string.Join(", ", function.RawBindings)}");
                await responses.WriteAsync(new() { FunctionLoadRequest = new() { FunctionId = function.FunctionId, Metadata = function } });
                Check((await Next()).FunctionLoadResponse.Result, "Load " + function.Name);
            }

            // The Event Hub: each message of the batch is one event, handed on as its AMQP bytes
            var (trigger, binding) = functions.SelectMany(f => f.RawBindings, (f, raw) => (f, JsonNode.Parse(raw)))
                .First(pair => (string)pair.Item2["type"] == "eventHubTrigger");
            var events = new CollectionModelBindingData();
            foreach (var message in batch)
            {
                var data = new EventData(BinaryData.FromString(message.ToJsonString())) { ContentType = "application/json" };
                events.ModelBindingData.Add(new ModelBindingData { Version = "1.0", Source = "AzureEventHubsEventData", ContentType = "application/octet-stream", Content = ByteString.CopyFrom(data.GetRawAmqpMessage().ToBytes().ToArray()) });
            }
            await responses.WriteAsync(new()
            {
                InvocationRequest = new()
                {
                    InvocationId = Guid.NewGuid().ToString(),
                    FunctionId = trigger.FunctionId,
                    InputData = { new ParameterBinding { Name = (string)binding["name"], Data = new() { CollectionModelBindingData = events } } },
                    TraceContext = new(),
                },
            });
            Check((await Next()).InvocationResponse.Result, "Invocation of " + trigger.Name);
            Done.TrySetResult(true);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            Done.TrySetResult(false);
        }
        await Task.Delay(Timeout.Infinite, context.CancellationToken);
    }

    static void Check(StatusResult result, string what)
    {
        Console.WriteLine($"{what}: {result.Status} {result.Exception?.Message}");
        if (result.Status != StatusResult.Types.Status.Success) throw new InvalidOperationException(what + " failed.");
    }
}
