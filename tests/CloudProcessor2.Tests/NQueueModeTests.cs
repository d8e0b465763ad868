/*
 * Runs the built service in NQueue mode against a Python HTTP script on a free loopback port,
 * which serves a JSON list of work items, then checks the service's output and event log. RunUntil
 * starts the script, then the service, waits for the test's condition, pauses and stops the
 * service, and kills the script last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CloudProcessor2.Tests
{
    public class NQueueModeTests
    {
        // Runs the service in NQueue mode with the token given, against the nChannel API stand-in holding the
        // items, until the condition holds and the API has been polled once more.
        private static ServiceRun RunUntil(string token, string items, Func<ServiceRun, bool> condition)
        {
            // Port 0 makes the system pick a free loopback port, and the listener is stopped at
            // once so the script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            string itemsFile = Path.GetTempFileName();
            File.WriteAllText(itemsFile, items);
            // Cutting the build path at src/CloudProcessor2 finds the repository root, e.g.
            // /repo/src/CloudProcessor2/bin/ gives /repo/stubs.
            string stubs = Path.Combine(ServiceRun.Built.Remove(ServiceRun.Built.IndexOf(Path.Combine("src", "CloudProcessor2"))), "stubs");
            var api = Process.Start("python3", "\"" + Path.Combine(stubs, "nchannel_api.py") + "\" " + url + " api-token \"" + itemsFile + "\"");
            try
            {
                var service = new ServiceRun("UseNQueue", "true", "APIUrl", url, "APIToken", token);
                service.Start();
                service.WaitFor(() => condition(service));
                Thread.Sleep(6000);
                service.Stop();
                return service;
            }
            finally
            {
                // Killing the script in finally also ends it when WaitFor times out and throws.
                api.Kill();
            }
        }

        [Fact]
        public void EachPendingItemIsRunOnceAndCounted()
        {
            // Item 104 has status 2, not Pending (1), so three runs is the full count; each
            // pending ID must appear exactly once and 104 never.
            var service = RunUntil("api-token", "[{\"ID\": 101, \"Status\": 1}, {\"ID\": 102, \"Status\": 1}, {\"ID\": 103, \"Status\": 1}, {\"ID\": 104, \"Status\": 2}]",
                run => Regex.Matches(run.Output, "SyncManagerExecute ran").Count >= 3);

            foreach (int id in new[] { 101, 102, 103 })
            {
                Assert.Single(Regex.Matches(service.Output, "ran " + id + " with"));
            }
            Assert.DoesNotContain("ran 104", service.Output);
            Assert.Contains("Processed 3 messages successfully and had 0 messages fail.", service.EventLog);
        }

        [Fact]
        public void ARefusedTokenIsLoggedAndNothingRuns()
        {
            // The script was started with api-token, so this token gets each poll refused with
            // 401, which the service writes to its event log.
            var service = RunUntil("other-token", "[{\"ID\": 101, \"Status\": 1}]",
                run => run.EventLog.Contains("(401) Unauthorized"));

            Assert.DoesNotContain("SyncManagerExecute ran", service.Output);
            // A refused poll counts as neither a success nor a failed message.
            Assert.Contains("Processed 0 messages successfully and had 0 messages fail.", service.EventLog);
        }
    }
}
