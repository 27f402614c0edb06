using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SqlDebugger.Poc.Extension.Tests
{
    /// <summary>
    /// The Tools commands and the listener they start, run through the stand-in host on port 17843.
    /// </summary>
    [Collection("port 17843")]
    public class HostCommandTests : IClassFixture<HostProcess>
    {
        /// <summary>
        /// Base address for requests made from this machine; the pairing test uses the LAN address
        /// instead.
        /// </summary>
        private const string Loopback = "http://127.0.0.1:17843/";
        private readonly HostProcess host;

        public HostCommandTests(HostProcess host) => this.host = host;

        /// <summary>
        /// Every request carries a UTF-8 JSON body, an empty one when none is given, even for GET.
        /// The raw response is returned too, so callers can read headers such as Set-Cookie.
        /// </summary>
        private static (HttpStatusCode status, string body, HttpResponseMessage response) Send(string method, string url, string? body = null, bool authorized = true)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json") };
                // The bearer token is the one the fixture put in the host's environment, so only
                // requests built with authorized: false arrive without credentials.
                if (authorized) request.Headers.Add("Authorization", "Bearer " + HostProcess.Token);
                var response = client.SendAsync(request).Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result, response);
            }
        }

        [Fact]
        public void LoadsCommandsAndLoopbackListener()
        {
            // The host prints this list once at launch, so it is read from the fixture's startup
            // text rather than from a command.
            Assert.Contains("Tools commands: Copy Workbench Pairing Link, Install Certificate for SSL, Use SSL for Workbench, Run Configured Query", host.StartupOutput);
            // Without the bearer header even the health route refuses and points to pairing, which
            // shows the credential check runs before the route answers.
            var anonymous = Send("GET", Loopback + "health", authorized: false);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.status);
            Assert.Contains("browser_pairing_required", anonymous.body);
            var (status, body, _) = Send("GET", Loopback + "health");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"service\":\"sqlwire\"", body);
        }

        [Fact]
        public void CopiesAPairingLinkThatPairsABrowser()
        {
            // The LAN address must be set in the environment; the link and the pair request are
            // both built from it.
            string address = Environment.GetEnvironmentVariable("SQLDEBUG_LAN_PROBE_ADDRESS")!;
            string output = host.Run("pairing-link");
            // Group 1 captures the 64-digit lowercase hex pairing code carried in the URL
            // fragment.
            var link = Regex.Match(output, @"http://" + Regex.Escape(address) + @":17843/#pair=([0-9a-f]{64})");
            Assert.True(link.Success, output);
            // The same link must also appear on a line tagged "[clipboard]".
            Assert.Contains("[clipboard] " + link.Value, output);

            // The pairing code is posted to the LAN address with no bearer header, as a browser
            // would send it.
            var paired = Send("POST", "http://" + address + ":17843/pair", "{\"token\":\"" + link.Groups[1].Value + "\"}", authorized: false);
            Assert.Equal(HttpStatusCode.OK, paired.status);
            string session = File.ReadAllText(Path.Combine(host.DataFolder, "SQLWire", "browser-session.token"));
            // The cookie value must equal the session token stored in browser-session.token,
            // followed by its cookie attributes after ';'.
            Assert.StartsWith("SQLWIRE_SESSION=" + session + ";", paired.response.Headers.GetValues("Set-Cookie").Single());
            // A code of 64 zeros has the right form but was never issued, so it is refused with
            // invalid_pairing_code.
            var wrong = Send("POST", "http://" + address + ":17843/pair", "{\"token\":\"" + new string('0', 64) + "\"}", authorized: false);
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.status);
            Assert.Contains("invalid_pairing_code", wrong.body);
        }

        [Fact]
        public void UseSslIsRefusedWithoutCertificateAndTurnsOff()
        {
            string preference = Path.Combine(host.DataFolder, "SQLWire", "ssl.enabled");
            // File.Delete throws when the directory is missing, so the folder is created first in
            // case the profile is still new.
            Directory.CreateDirectory(Path.GetDirectoryName(preference)!);
            File.Delete(preference);
            // A new profile has no certificate, so the command refuses and the box stays
            // unchecked.
            string refused = host.Run("use-ssl");
            Assert.Contains("Install the SQLWire SSL certificate for the current LAN address before enabling SSL.", refused);
            Assert.Contains("Use SSL for Workbench: not checked", refused);

            // With the preference set to true, the same command turns SSL off and rewrites the
            // file as "false".
            File.WriteAllText(preference, "true");
            string off = host.Run("use-ssl");
            Assert.Contains("SSL is off.", off);
            Assert.Contains("Use SSL for Workbench: not checked", off);
            Assert.Equal("false", File.ReadAllText(preference));

            Assert.Contains("SQLWire could not configure SSL.", host.Run("install-ssl"));
        }

        [Fact]
        public void RunsTheConfiguredQueryIntoTheOutputPane()
        {
            // This command's output ends on its PASS line rather than on the SSL check line, so
            // that text is given as the stop marker.
            string output = host.Run("run-query", "query completed successfully.");
            // Server and database come from the connection string in the fixture's default
            // constructor.
            Assert.Contains("Connecting to 127.0.0.1,14330 / sample...", output);
            // Rows print as " | "-separated columns with a header row, and a null value prints as
            // NULL.
            Assert.Contains("name | email\n", output);
            Assert.Contains("Charles Babbage | NULL\n", output);
            Assert.Contains("PASS: query completed successfully.", output);

            // A second host with no connection string prints the unset message; its output ends on
            // the text passed as the marker.
            using (var unset = new HostProcess(null))
                Assert.Contains("SQLDEBUG_CONNECTION_STRING is not set.", unset.Run("run-query", "run this command again."));
        }

        [Fact]
        public void DebugEndpointsReachTheStandInDebugger()
        {
            // Before any start call, the debug state reports stopped.
            Assert.Contains("\"status\":\"stopped\"", Send("GET", Loopback + "debug/state").body);
            var start = Send("POST", Loopback + "debug/start", "{\"server\":\"127.0.0.1,14330\",\"database\":\"sample\",\"authentication\":{\"mode\":\"windows\"},\"query\":\"SELECT 1;\"}");
            // A start that fails in the debugger returns 500 with the stage message, and a stop
            // call after it still answers OK with stopped.
            Assert.Equal(HttpStatusCode.InternalServerError, start.status);
            Assert.Contains("SSDT debugger startup failed: SSDT stage", start.body);
            var stop = Send("POST", Loopback + "debug/stop");
            Assert.Equal(HttpStatusCode.OK, stop.status);
            Assert.Contains("\"status\":\"stopped\"", stop.body);
        }
    }
}
