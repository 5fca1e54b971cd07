/*
 * Runs the OAuth2 sign-in steps against a licence-server process that each test launches with
 * dotnet and that Dispose kills. The constructor borrows a free port from OAuth2.StartListener,
 * releases it, starts the server on that port and waits for its first output line. One test checks
 * that a denied authorization reaches both the pending ReceiveCode task and the page returned to
 * the browser. The other checks that a refused token exchange surfaces as an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MynaRecorder.Subscription;
using Xunit;

namespace MynaRecorder.Tests
{
    /// <summary>
    /// Runs the subscription sign-in steps against the licence-server stand-in in stubs/LicenceServer,
    /// which refuses every sign-in.
    /// </summary>
    public class SubscriptionTests : IDisposable
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        readonly Process _server;
        readonly string _serverUrl;

        public SubscriptionTests()
        {
            string dll = Path.Combine(Repo.Root, "stubs", "LicenceServer", "bin", "LicenceServer.dll");
            Assert.True(File.Exists(dll), "licence server stand-in not built: " + dll);

            // A free port, found the way the sign-in finds its own.
            string freeUri;
            // The listener is disposed at once, which frees its port for the server.
            using (OAuth2.StartListener(out freeUri))
            {
            }
            int port = new Uri(freeUri).Port;
            _serverUrl = $"http://localhost:{port}/";
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { RedirectStandardOutput = true });
            // The stand-in writes a line once it listens.
            var ready = _server.StandardOutput.ReadLineAsync();
            // A null line means the server's output closed before it started listening.
            if (!ready.Wait(Wait) || ready.Result == null)
            {
                // Called directly because xUnit never disposes an instance whose constructor
                // throws.
                Dispose();
                Assert.Fail("licence server stand-in did not start");
            }
        }

        public void Dispose()
        {
            // The server may already have exited after a failed start, so it is killed only while
            // still running.
            if (!_server.HasExited)
                _server.Kill();
            _server.WaitForExit(10000);
            _server.Dispose();
        }

        [Fact]
        public async Task AuthorizeIsAnsweredWithAccessDeniedAndTheBrowserIsTold()
        {
            string redirectUri;
            using (var listener = OAuth2.StartListener(out redirectUri))
            {
                // ReceiveCode starts before the browser request so the listener is already waiting
                // when the redirect arrives; the task is awaited only afterwards.
                var received = OAuth2.ReceiveCode(listener, "state-1", Wait);

                // Stands in for the browser: follows the redirect to the listener.
                string page;
                using (var browser = new HttpClient { Timeout = Wait })
                    page = await browser.GetStringAsync(OAuth2.AuthorizeUrl(_serverUrl + "authorize", redirectUri, "state-1"));

                // The denial carried by the redirect must fail the pending receive with
                // access_denied in its message, and the browser's page must name the same error.
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => received);
                Assert.Contains("access_denied", ex.Message);
                Assert.Contains("access_denied", page);
            }
        }

        [Fact]
        public async Task TokenRequestIsRefusedAndNobodyIsSignedIn()
        {
            // Any code is refused, and the token endpoint's invalid_grant error must appear in the
            // thrown exception.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => OAuth2.RequestToken(_serverUrl + "token", "any-code", "http://localhost:9/"));

            Assert.Contains("invalid_grant", ex.Message);
        }
    }
}
