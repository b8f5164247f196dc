using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ESP32Proto001.Tests
{
    // Both jobs through Program.Main under Mono: one run of the stand-in host, which starts the worker,
    // loads what it reports and hands it the batch of stubs/batch.json against the twins of stubs/twins.json.
    public class EndToEndTests
    {
        /// <summary>
        /// Lazy lets the first fact that reads Value start the host, while the other waits for or
        /// reuses the same result.
        /// </summary>
        private static readonly Lazy<(int ExitCode, string Output)> run = new Lazy<(int, string)>(() =>
        {
            var start = new ProcessStartInfo("dotnet", "stubs/FunctionsHost/bin/Debug/net10.0/FunctionsHost.dll src/ESP32Proto001/bin/Debug/net48 stubs/twins.json stubs/batch.json")
            {
                WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../../.."),
                RedirectStandardOutput = true,
            };
            using var host = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full redirected pipe can't block
            // the host.
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return (host.ExitCode, output);
        });

        [Fact]
        public void StartReportsTheFunctionAndLoadsIt()
        {
            var output = run.Value.Output;
            Assert.Contains("Function ESP32ProtoFunction (ESP32Proto001.ESP32ProtoFunction.Run): {\"name\":\"events\",\"type\":\"eventHubTrigger\"", output);
            Assert.Contains("Load ESP32ProtoFunction: Success", output);
        }

        [Fact]
        public void BatchPatchesEachTwinAndGoesOnPastABadMessage()
        {
            var (exitCode, output) = run.Value;
            Assert.Equal(0, exitCode);
            Assert.Contains("Patch Document: [{\"op\":\"replace\",\"path\":\"/temperature\",\"value\":21.5}]", output);
            // One message fails to parse, yet the exit code is still 0 and both twins are patched.
            Assert.Contains("[Error] Error processing event: Input string was not in a correct format.", output);
            Assert.Contains("Twin esp32-01: {\"temperature\":21.5}", output);
            Assert.Contains("Twin esp32-02: {\"temperature\":19.25}", output);
        }
    }
}
