/*
 * Tests the browser listener's rules through TestWorkbench, which hosts the listener on a local
 * base address and sends requests with its own credentialed client by default. A separate
 * HttpClient with no credentials checks what answers anonymously. The tests cover access and
 * pairing, expiry of pairing tokens, the licence gate on query and debug start, request
 * validation, the clamping of the row limit, export file names, and CORS headers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace SqlDebugger.Poc.Extension.Tests
{
    public class ListenerRuleTests
    {
        /// <summary>
        /// Every debug call returns a completed task with status "stopped", so the debug routes can
        /// be reached with no real debugger behind them.
        /// </summary>
        private sealed class StoppedDebugger : IBrowserDebugController
        {
            private static Task<BrowserDebugState> Stopped() => Task.FromResult(new BrowserDebugState { status = "stopped" });
            public Task<BrowserDebugState> StartAsync(BrowserExecuteRequest request) => Stopped();
            public Task<BrowserDebugState> GetStateAsync() => Stopped();
            public Task<BrowserDebugState> StepOverAsync() => Stopped();
            public Task<BrowserDebugState> StepIntoAsync() => Stopped();
            public Task<BrowserDebugState> StopAsync() => Stopped();
        }

        [Fact]
        public void OnlyThePagePairingAndPreflightAnswerWithoutCredentials()
        {
            using (var workbench = new TestWorkbench())
            using (var anonymous = new HttpClient())
            {
                // Anonymous callers get 401 from data routes and a pairing error from execute,
                // while the page, the favicon (204) and the preflight (204) stay open. The pair
                // route answers but rejects a wrong code.
                Assert.Equal(HttpStatusCode.Unauthorized, workbench.Send("GET", "/license/status", client: anonymous).StatusCode);
                Assert.Equal("browser_pairing_required", TestWorkbench.Error(workbench.SendJson("POST", "/execute", "{}", anonymous).json));
                Assert.Equal(HttpStatusCode.OK, workbench.Send("GET", "/index.html", client: anonymous).StatusCode);
                Assert.Equal(HttpStatusCode.NoContent, workbench.Send("GET", "/favicon.ico", client: anonymous).StatusCode);
                Assert.Equal(HttpStatusCode.NoContent, workbench.Send("OPTIONS", "/execute", client: anonymous).StatusCode);
                Assert.Equal("invalid_pairing_code", TestWorkbench.Error(workbench.SendJson("POST", "/pair", new { token = "wrong" }, anonymous).json));

                // The session cookie alone authorises a request that has no bearer header.
                var withCookie = new HttpRequestMessage(HttpMethod.Get, workbench.BaseAddress + "health");
                withCookie.Headers.Add("Cookie", "SQLWIRE_SESSION=" + TestWorkbench.SessionToken);
                Assert.Equal(HttpStatusCode.OK, anonymous.SendAsync(withCookie).Result.StatusCode);
            }
        }

        [Fact]
        public void PairingTokenWorksRepeatedlyFromThisMachineUntilItExpires()
        {
            using (var workbench = new TestWorkbench())
            using (var anonymous = new HttpClient())
            {
                // A second pairing with the same token also succeeds and returns the same session
                // token, so using a pairing token does not consume it.
                Assert.Equal(HttpStatusCode.OK, workbench.SendJson("POST", "/pair", new { token = "pair-token" }, anonymous).status);
                var (status, json) = workbench.SendJson("POST", "/pair", new { token = "pair-token" }, anonymous);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(TestWorkbench.SessionToken, json["browserSessionToken"]);

                // The private map from pairing token to expiry time is read by reflection. Setting
                // the expiry one second in the past makes the next pairing fail with 401.
                var tokens = (Dictionary<string, DateTime>)typeof(BrowserCommandListener).GetField("pairingTokens", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(workbench.Listener);
                lock (tokens) tokens["pair-token"] = DateTime.UtcNow.AddSeconds(-1);
                Assert.Equal(HttpStatusCode.Unauthorized, workbench.SendJson("POST", "/pair", new { token = "pair-token" }, anonymous).status);
            }
        }

        [Fact]
        public void EndedTrialGatesQueriesButNotStatusOrDebugState()
        {
            using (var workbench = new TestWorkbench(debugController: new StoppedDebugger()))
            {
                // The first status call starts the trial at the current Now, so moving the clock
                // four days later puts it past the three-day trial.
                workbench.License.GetStatus();
                workbench.Now = workbench.Now.AddDays(4);
                var (status, json) = workbench.SendJson("POST", "/execute", WorkbenchEndpointTests.Request("SELECT 1;"));
                // The ended trial turns execute into 402 license_required, while health, licence
                // status and debug state still answer; debug start is gated the same way as
                // execute.
                Assert.Equal(HttpStatusCode.PaymentRequired, status);
                Assert.Equal("license_required", TestWorkbench.Error(json));
                Assert.Equal(HttpStatusCode.OK, workbench.SendJson("GET", "/health").status);
                Assert.Equal("expired", workbench.SendJson("GET", "/license/status").json["state"]);
                Assert.Equal("stopped", workbench.SendJson("GET", "/debug/state").json["status"]);
                Assert.Equal(HttpStatusCode.PaymentRequired, workbench.SendJson("POST", "/debug/start", WorkbenchEndpointTests.Request("SELECT 1;")).status);
            }
        }

        [Fact]
        public void InvalidRequestsAreRefused()
        {
            using (var workbench = new TestWorkbench())
            {
                // Posts a body to execute and expects 404 only for not_found, and 400 otherwise;
                // it returns the error message.
                string Refused(string body, string code)
                {
                    var (status, json) = workbench.SendJson("POST", "/execute", body);
                    Assert.Equal(code == "not_found" ? HttpStatusCode.NotFound : HttpStatusCode.BadRequest, status);
                    Assert.Equal(code, TestWorkbench.Error(json));
                    return (string)((Dictionary<string, object>)json["error"])["message"];
                }
                string valid = WorkbenchEndpointTests.Request("SELECT 1;");
                // Each case changes one field of a valid request. A server of a single space is
                // reported as missing, so whitespace counts as empty.
                Assert.Equal("server is required.", Refused(valid.Replace("127.0.0.1,14330", " "), "invalid_request"));
                Assert.Equal("database is required.", Refused(valid.Replace("\"sample\"", "\"\""), "invalid_request"));
                Assert.StartsWith("SQLWire only accepts Windows authentication", Refused(valid.Replace("\"windows\"", "\"sql\""), "invalid_request"));
                // 249,990 spaces plus the 11 characters of "SELECT 1;--" make 250,001 characters,
                // one over the limit.
                Assert.Equal("query exceeds the 250,000 character limit.", Refused(WorkbenchEndpointTests.Request(new string(' ', 249990) + "SELECT 1;--"), "invalid_request"));
                // An empty body deserialises to null and meets the null check. Mono's serializer
                // refuses the literal null itself, so that body is only known to get a 400 here.
                Assert.Equal("The request body is not valid JSON.", Refused("", "invalid_json"));
                // The literal null body is refused with 400, though the error code is not
                // asserted.
                Assert.Equal(HttpStatusCode.BadRequest, workbench.SendJson("POST", "/execute", "null").status);
                // An unknown path answers 404 with a JSON not_found error.
                var (status, json) = workbench.SendJson("GET", "/no-such-endpoint");
                Assert.Equal(HttpStatusCode.NotFound, status);
                Assert.Equal("not_found", TestWorkbench.Error(json));
            }
        }

        [Fact]
        public void RowLimitIsClampedBetweenOneAndTenThousand()
        {
            using (var workbench = new TestWorkbench())
            {
                // Reads the first result set, requires it to be marked truncated, and returns the
                // number of rows sent back.
                int Rows(string request)
                {
                    var json = workbench.SendJson("POST", "/execute", request).json;
                    var set = (Dictionary<string, object>)((ArrayList)json["resultSets"])[0];
                    Assert.Equal(true, set["truncated"]);
                    return ((ArrayList)set["rows"]).Count;
                }
                // A limit of 0 is raised to 1, so one of three rows comes back; 50,000 is lowered
                // to 10,000, so 10,000 of 10,001 rows come back.
                Assert.Equal(1, Rows(WorkbenchEndpointTests.Request("SELECT generate_series(1, 3);", rows: 0)));
                Assert.Equal(10000, Rows(WorkbenchEndpointTests.Request("SELECT generate_series(1, 10001);", rows: 50000)));
                // Options without the field take the class default of 200.
                Assert.Equal(200, Rows(WorkbenchEndpointTests.Request("SELECT generate_series(1, 201);").Replace(",\"maximumRowsPerResult\":200", "")));
            }
        }

        [Fact]
        public void ExportNameIsReducedToASafeXlsxNameAndAnEmptyExportIsAWorkbook()
        {
            using (var workbench = new TestWorkbench())
            {
                // A name with slashes keeps only its last segment plus ".xlsx". A request carrying
                // only a file name still yields a workbook archive with a first sheet.
                using (var response = workbench.Send("POST", "/results/xlsx", new { fileName = "reports/2026/q1" }))
                {
                    Assert.Equal("attachment; filename=\"q1.xlsx\"", response.Content.Headers.GetValues("Content-Disposition").Single());
                    using (var archive = new System.IO.Compression.ZipArchive(response.Content.ReadAsStreamAsync().Result))
                        Assert.NotNull(archive.GetEntry("xl/worksheets/sheet1.xml"));
                }
                // A blank name falls back to the default file name.
                using (var response = workbench.Send("POST", "/results/xlsx", new { fileName = " " }))
                    Assert.Equal("attachment; filename=\"sqlwire-results.xlsx\"", response.Content.Headers.GetValues("Content-Disposition").Single());
            }
        }

        [Fact]
        public void CorsHeadersOnlyForTheConfiguredOrigin()
        {
            using (var workbench = new TestWorkbench(allowedOrigin: "http://allowed.example"))
            {
                // Sends a preflight with the given Origin and returns the allowed-origin header,
                // or null when the header is absent.
                string? AllowedOrigin(string origin)
                {
                    var request = new HttpRequestMessage(HttpMethod.Options, workbench.BaseAddress + "execute");
                    request.Headers.Add("Origin", origin);
                    var response = workbench.Client.SendAsync(request).Result;
                    return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
                }
                // The origin is matched without regard to case, and the header echoes the
                // configured spelling rather than the request's.
                Assert.Equal("http://allowed.example", AllowedOrigin("http://ALLOWED.example"));
                Assert.Null(AllowedOrigin("http://other.example"));
            }
            // With no allowed origin configured, no CORS header is sent, even for the origin that
            // was allowed above.
            using (var workbench = new TestWorkbench())
            {
                var request = new HttpRequestMessage(HttpMethod.Options, workbench.BaseAddress + "execute");
                request.Headers.Add("Origin", "http://allowed.example");
                Assert.False(workbench.Client.SendAsync(request).Result.Headers.Contains("Access-Control-Allow-Origin"));
            }
        }
    }
}
