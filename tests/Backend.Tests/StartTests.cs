/*
 * Checks the service's start two ways, as a real process run under mono from the service's build
 * folder and as the in-memory pipeline ServiceHost builds; both must reach the licence refusal.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A0: the service's start, from Main, up to the server licence approval that the licence server's stand-in refuses.</summary>
    public class StartTests
    {
        [Fact]
        public void ServiceStartsLoadsItsModulesAndStopsAtTheLicenceApproval()
        {
            // The service's own build folder, as scripts/start.sh runs it.
            var dir = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Backend.Tests"), "CylaLia.WebAPI");
            // Output and error are redirected so the module-load line and the refusal message can
            // be read.
            var info = new ProcessStartInfo("mono", "CylaLia.Service.Host.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Both streams are drained together while the process runs, so a full pipe cannot
                // stall it before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Waits at most 60 seconds; a process still running is killed before the assertion
                // fails.
                var exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited);
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("Module loaded: PrilaVex", output.Result);
                Assert.Contains("did not start", error.Result);
                Assert.Contains("licence", error.Result);
            }
        }

        [Fact]
        public void PipelineIsBuiltBeforeTheLicenceApprovalRefuses()
        {
            Assert.Contains("licence", ServiceHost.LicenceRefusal.Message);
            using (var client = ServiceHost.Client())
            {
                // The public-key route answers even though configuration threw at the licence
                // approval.
                var response = client.GetAsync("api/license/publickey").Result;
                Assert.True(response.IsSuccessStatusCode, response.ToString());
            }
        }
    }
}
