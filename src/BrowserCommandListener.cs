/*
 * Hosts a local HTTP endpoint that serves an embedded browser workbench page and a JSON API for
 * running SQL queries, loading database schema, exporting results to XLSX, managing the licence
 * and driving a debug session through Visual Studio. Start launches a loop that accepts each
 * connection and hands it to HandleAsync on the thread pool. HandleAsync routes by method and path
 * in a fixed order: preflight, the page and pairing first, then the authorization check, then the
 * licence routes, then the licence gate, then the feature routes. Pairing tokens are shared
 * between AddPairingToken and PairBrowserAsync under one lock, and Dispose cancels the token that
 * ends the loop and in-flight SQL work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SqlDebugger.Poc.Extension
{
    /// <summary>
    /// Construct, then call Start once, then Dispose to stop; every request is answered with JSON
    /// except the page, favicon, preflight and XLSX download.
    /// </summary>
    internal sealed class BrowserCommandListener : IDisposable
    {
        /// <summary>
        /// The value always ends with "/" because the constructor appends one, which HttpListener
        /// requires of its prefixes.
        /// </summary>
        public string Prefix { get; }
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Cancelled by Dispose; it ends ListenAsync and is passed to schema loading and query
        /// execution so running SQL work is cancelled too.
        /// </summary>
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        /// <summary>
        /// One serializer is used both to read request bodies and to write responses, so the 32 *
        /// 1024 * 1024 = 33,554,432 character cap applies both ways.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        private readonly DatabaseSchemaService schemaService = new DatabaseSchemaService();
        private readonly object pairingSync = new object();
        /// <summary>
        /// Maps each pairing token to its UTC expiry. It holds at most eight entries and is only
        /// touched inside pairingSync.
        /// </summary>
        private readonly Dictionary<string, DateTime> pairingTokens = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly string bearerToken;
        private readonly bool secureCookies;
        private readonly string browserSessionToken;
        /// <summary>
        /// Null when none was configured, in which case ApplyCors adds no CORS headers at all.
        /// </summary>
        private readonly string allowedOrigin;
        private readonly Action<string> log;
        private readonly IBrowserDebugController debugController;
        private readonly ProductLicenseService licenseService;
        private Task listenTask;

        /// <summary>
        /// Prefix, bearer and session tokens must be non-blank and licenseService non-null, or
        /// construction throws. A blank pairing token or allowed origin is accepted and simply not
        /// used.
        /// </summary>
        public BrowserCommandListener(string prefix, string bearerToken, string browserSessionToken, string pairingToken, string allowedOrigin, Action<string> log, IBrowserDebugController debugController, ProductLicenseService licenseService)
        {
            if (string.IsNullOrWhiteSpace(prefix)) throw new ArgumentException("A listener prefix is required.", nameof(prefix));
            if (string.IsNullOrWhiteSpace(bearerToken)) throw new ArgumentException("A bearer token is required.", nameof(bearerToken));
            if (string.IsNullOrWhiteSpace(browserSessionToken)) throw new ArgumentException("A browser session token is required.", nameof(browserSessionToken));
            Prefix = prefix.EndsWith("/", StringComparison.Ordinal) ? prefix : prefix + "/";
            listener.Prefixes.Add(Prefix);
            secureCookies = prefix.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            this.bearerToken = bearerToken;
            // Paired and loopback browsers get only the session token, so a browser never holds the
            // bearer token, and the session token can be replaced without rotating the bearer.
            this.browserSessionToken = browserSessionToken;
            // The initial pairing link goes through the same expiry and capacity rules as tokens
            // added later; a null or blank token is ignored.
            AddPairingToken(pairingToken);
            this.allowedOrigin = string.IsNullOrWhiteSpace(allowedOrigin) ? null : allowedOrigin;
            this.log = log;
            this.debugController = debugController;
            this.licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        }

        /// <summary>
        /// Expired tokens are pruned first, then the entries with the earliest expiry are evicted
        /// until fewer than eight remain, and the token is stored with a ten-minute lifetime.
        /// Re-adding an existing token refreshes its expiry, though eviction still runs first. For
        /// example, with eight live tokens the oldest is dropped, leaving seven, and the new one
        /// makes eight again.
        /// </summary>
        public void AddPairingToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            lock (pairingSync)
            {
                var now = DateTime.UtcNow;
                // The expired keys are copied to an array first, because removing entries while
                // enumerating the dictionary would throw.
                foreach (var expired in pairingTokens.Where(value => value.Value <= now).Select(value => value.Key).ToArray()) pairingTokens.Remove(expired);
                while (pairingTokens.Count >= 8) pairingTokens.Remove(pairingTokens.OrderBy(value => value.Value).First().Key);
                pairingTokens[token] = now.AddMinutes(10);
            }
        }

        /// <summary>
        /// The listener must be started before the loop runs, so GetContextAsync has something to
        /// wait on. Task.Run lets Start return at once.
        /// </summary>
        public void Start()
        {
            listener.Start();
            listenTask = Task.Run(ListenAsync);
            log("SQLWire workbench listening on " + listener.Prefixes.First());
        }

        /// <summary>
        /// Exceptions thrown after Dispose has cancelled stopping end the loop quietly. Any other
        /// failure is logged and the loop keeps accepting.
        /// </summary>
        private async Task ListenAsync()
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    // Not awaited, so a slow request never delays accepting the next one.
                    // HandleAsync catches its own exceptions and always closes the response.
                    _ = Task.Run(() => HandleAsync(context));
                }
                catch (HttpListenerException) when (stopping.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException) when (stopping.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    log("Browser listener error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The order of the checks matters. Only preflight, the page, the favicon and /pair are
        /// reachable without authorization. Only the two licence routes bypass the licence gate.
        /// Every outcome, including an exception, ends in a closed response.
        /// </summary>
        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                // Applied first so preflight answers and error responses also carry the CORS
                // headers for the allowed origin.
                ApplyCors(context);
                // Preflight requests carry no Authorization header, so they are answered with 204
                // before the authorization check.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                    return;
                }

                // Trailing slashes are trimmed, so "/" becomes "" and "/health/" matches
                // "/health". A missing Url yields "", which serves the page on GET.
                var path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
                if (context.Request.HttpMethod == "GET" && (path == string.Empty || path == "/index.html"))
                {
                    await WriteWebUiAsync(context).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "GET" && path == "/favicon.ico")
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                    return;
                }

                // Pairing sits ahead of the authorization check because it is how a browser gets
                // its session token in the first place.
                if (context.Request.HttpMethod == "POST" && path == "/pair")
                {
                    await PairBrowserAsync(context).ConfigureAwait(false);
                    return;
                }

                if (!IsAuthorized(context.Request))
                {
                    // The message is chosen only by whether the caller connected over loopback;
                    // both tell the user to paste a fresh pairing link.
                    var loopbackExpired = context.Request.RemoteEndPoint != null && IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address);
                    var message = loopbackExpired
                        ? "This browser session has expired. Choose Tools > SQLWire: Copy Workbench Pairing Link in Visual Studio, then paste the newly copied link into this browser."
                        : "This LAN browser session is no longer paired with Visual Studio. Choose Tools > SQLWire: Copy Workbench Pairing Link in Visual Studio, then paste the newly copied link into this browser.";
                    await WriteJsonAsync(context.Response, HttpStatusCode.Unauthorized, new { ok = false, error = new { code = "browser_pairing_required", message } }).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "GET" && path == "/health")
                {
                    var licenseStatus = licenseService.GetStatus();
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, new
                    {
                        ok = true,
                        service = "sqlwire",
                        processId = Process.GetCurrentProcess().Id,
                        extensionVersion = Process.GetCurrentProcess().MainModule?.FileVersionInfo.ProductVersion,
                        capabilities = new[] { "execute", "debug", "schema-intellisense", "xlsx-export", "profiles" },
                        license = licenseStatus
                    }).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "GET" && path == "/license/status")
                {
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, licenseService.GetStatus()).ConfigureAwait(false);
                    return;
                }

                // Licence status and import stay reachable without a valid licence so an
                // unlicensed user can fix it. A missing licence field is passed as an empty
                // string, and a ProductLicenseException from Import becomes a 400 invalid_license.
                if (context.Request.HttpMethod == "POST" && path == "/license/import")
                {
                    var licenseRequest = await ReadJsonAsync<BrowserLicenseImportRequest>(context.Request).ConfigureAwait(false);
                    var imported = licenseService.Import(licenseRequest.license ?? string.Empty);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, imported).ConfigureAwait(false);
                    log("A signed SQLWire licence was imported for " + (imported.customerName ?? "a customer") + ".");
                    return;
                }

                var licenseAvailable = licenseService.GetStatus();
                // The exemption checks the path only, so the debug state can still be read and a
                // session stopped after the licence lapses. A request with the wrong method on
                // those paths passes the gate and then falls through to 404.
                if (!licenseAvailable.canUse && path != "/debug/state" && path != "/debug/stop")
                {
                    await WriteJsonAsync(context.Response, HttpStatusCode.PaymentRequired, new { ok = false, error = new { code = "license_required", message = licenseAvailable.message }, license = licenseAvailable }).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/schema")
                {
                    var request = await ReadJsonAsync<BrowserSchemaRequest>(context.Request).ConfigureAwait(false);
                    // Schema requests get the same server, database and authentication checks as
                    // queries, but no query check.
                    ValidateConnection(request.server, request.database, request.authentication);
                    var connectionString = BuildConnectionString(request.server, request.database, request.options);
                    var schema = await schemaService.GetSchemaAsync(connectionString, request.server, request.database, stopping.Token).ConfigureAwait(false);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, schema).ConfigureAwait(false);
                    log($"Schema loaded for {request.server} / {request.database}: {schema.objectCount} objects, {schema.columnCount} columns.");
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/results/xlsx")
                {
                    var exportRequest = await ReadJsonAsync<BrowserExportRequest>(context.Request).ConfigureAwait(false);
                    // Export is not validated against a connection; only the file name is cleaned,
                    // which also keeps the quoted Content-Disposition value free of quote
                    // characters.
                    var bytes = XlsxResultExporter.Create(exportRequest.resultSets);
                    var fileName = SafeFileName(exportRequest.fileName);
                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                    context.Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    context.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/execute")
                {
                    var request = await ReadJsonAsync<BrowserExecuteRequest>(context.Request).ConfigureAwait(false);
                    Validate(request);
                    // The row cap is clamped to 1 to 10,000. With no options object it is 500;
                    // with options that omit the field the class default gives 200; 0 becomes 1
                    // and 50,000 becomes 10,000.
                    var maxRows = Math.Min(10000, Math.Max(1, request.options?.maximumRowsPerResult ?? 500));
                    var timer = Stopwatch.StartNew();
                    var result = await new SqlQueryRunner().ExecuteAsync(BuildConnectionString(request), request.query, maxRows, stopping.Token).ConfigureAwait(false);
                    timer.Stop();
                    // Each cell goes through NormalizeValue so binary, date, GUID and time values
                    // reach the JSON as strings.
                    var resultSets = result.ResultSets.Select(resultSet => new BrowserDebugResultSet
                    {
                        columns = resultSet.Columns.ToArray(),
                        rows = resultSet.Rows.Select(row => row.Select(NormalizeValue).ToArray()).ToArray(),
                        truncated = resultSet.Truncated
                    }).ToArray();
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, new { ok = true, elapsedMilliseconds = timer.ElapsedMilliseconds, recordsAffected = result.RecordsAffected, resultSets }).ConfigureAwait(false);
                    log($"Query completed for {request.server} / {request.database} in {timer.ElapsedMilliseconds} ms.");
                    return;
                }

                if (context.Request.HttpMethod == "GET" && path == "/debug/state")
                {
                    var state = await debugController.GetStateAsync().ConfigureAwait(false);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, state).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/debug/start")
                {
                    // Only starting a session reads and validates a request body; the whole
                    // request, including options.breakpointLine, goes to the debug controller.
                    var request = await ReadJsonAsync<BrowserExecuteRequest>(context.Request).ConfigureAwait(false);
                    Validate(request);
                    var state = await debugController.StartAsync(request).ConfigureAwait(false);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, state).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/debug/step-over")
                {
                    var state = await debugController.StepOverAsync().ConfigureAwait(false);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, state).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/debug/step-into")
                {
                    var state = await debugController.StepIntoAsync().ConfigureAwait(false);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, state).ConfigureAwait(false);
                    return;
                }

                if (context.Request.HttpMethod == "POST" && path == "/debug/stop")
                {
                    var state = await debugController.StopAsync().ConfigureAwait(false);
                    await WriteJsonAsync(context.Response, HttpStatusCode.OK, state).ConfigureAwait(false);
                    return;
                }

                // Also reached by a known path with the wrong method, such as GET /execute.
                await WriteJsonAsync(context.Response, HttpStatusCode.NotFound, new { ok = false, error = new { code = "not_found", message = "The requested workbench endpoint does not exist." } }).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                await WriteJsonAsync(context.Response, HttpStatusCode.BadRequest, new { ok = false, error = new { code = "invalid_request", message = ex.Message } }).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                await WriteJsonAsync(context.Response, HttpStatusCode.BadRequest, new { ok = false, error = new { code = "invalid_json", message = ex.Message } }).ConfigureAwait(false);
            }
            catch (ProductLicenseException ex)
            {
                await WriteJsonAsync(context.Response, HttpStatusCode.BadRequest, new { ok = false, error = new { code = "invalid_license", message = ex.Message } }).ConfigureAwait(false);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                await WriteJsonAsync(context.Response, HttpStatusCode.BadGateway, new { ok = false, error = new { code = "sql_error", number = ex.Number, message = ex.Message } }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The innermost exception is reported, so a wrapped failure shows its root type
                // and message.
                var error = ex.GetBaseException();
                await WriteJsonAsync(context.Response, HttpStatusCode.InternalServerError, new { ok = false, error = new { code = "internal_error", type = error.GetType().FullName, message = error.Message } }).ConfigureAwait(false);
            }
            finally
            {
                // Closing here sends responses that only set a status code, such as the 204 for
                // OPTIONS and the favicon.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Three forms are accepted: the bearer token or the session token in an exact "Bearer
        /// &lt;token&gt;" header, or the session token in the SQLWIRE_SESSION cookie. Comparisons
        /// are ordinal, so "bearer" in lower case fails. A missing cookie gives null, which never
        /// equals the non-blank session token.
        /// </summary>
        private bool IsAuthorized(HttpListenerRequest request)
        {
            return string.Equals(request.Headers["Authorization"], "Bearer " + bearerToken, StringComparison.Ordinal) || string.Equals(request.Headers["Authorization"], "Bearer " + browserSessionToken, StringComparison.Ordinal) || string.Equals(request.Cookies["SQLWIRE_SESSION"]?.Value, browserSessionToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// A valid, unexpired token pairs the browser. A remote caller uses up the token, while a
        /// caller on this machine may reuse it until it expires. Any non-empty token that fails is
        /// removed, which drops expired entries. Success sets the session cookie and also returns
        /// the session token in the body.
        /// </summary>
        private async Task PairBrowserAsync(HttpListenerContext context)
        {
            var body = await ReadJsonAsync<Dictionary<string, string>>(context.Request).ConfigureAwait(false);
            // A body without a "token" key becomes an empty string, which is never stored and so
            // always fails.
            var token = body.TryGetValue("token", out var value) ? value : string.Empty;
            var localMachine = IsLocalMachineAddress(context.Request.RemoteEndPoint?.Address);
            var paired = false;
            lock (pairingSync)
            {
                if (pairingTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow)
                {
                    paired = true;
                    if (!localMachine) pairingTokens.Remove(token);
                }
                else if (!string.IsNullOrEmpty(token)) pairingTokens.Remove(token);
            }
            if (!paired) {
                await WriteJsonAsync(context.Response, HttpStatusCode.Unauthorized, new { ok = false, error = new { code = "invalid_pairing_code", message = "This pairing link is invalid, more than ten minutes old, or has already been used by another computer. Choose Tools > SQLWire: Copy Workbench Pairing Link in Visual Studio and paste the newest link into this browser." } }).ConfigureAwait(false);
                return;
            }
            SetSessionCookie(context.Response);
            await WriteJsonAsync(context.Response, HttpStatusCode.OK, new { ok = true, browserSessionToken }).ConfigureAwait(false);
            log((localMachine ? "Local" : "Remote") + " browser paired from " + context.Request.RemoteEndPoint?.Address + ".");
        }

        /// <summary>
        /// A null address or a loopback address counts as local. Otherwise the address is compared
        /// against the host's own resolved addresses, so a request from this machine's LAN address
        /// also counts as local. A DNS failure counts as remote.
        /// </summary>
        private static bool IsLocalMachineAddress(IPAddress address)
        {
            if (address == null || IPAddress.IsLoopback(address)) return true;
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName()).Any(candidate => candidate.Equals(address));
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private async Task WriteWebUiAsync(HttpListenerContext context)
        {
            var assembly = typeof(BrowserCommandListener).Assembly;
            // The page is read from the embedded resource on every request. If the resource is
            // missing, the InvalidOperationException becomes a 500 internal_error in HandleAsync.
            using (var stream = assembly.GetManifestResourceStream("SqlDebugger.Poc.Extension.WebUi.index.html") ?? throw new InvalidOperationException("The SQLWire web interface is missing from the extension package."))
            using (var buffer = new MemoryStream())
            {
                await stream.CopyToAsync(buffer).ConfigureAwait(false);
                var bytes = buffer.ToArray();
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                context.Response.Headers["X-Frame-Options"] = "DENY";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.Headers["Content-Security-Policy"] =
                    "default-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; " +
                    "connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
                // Only loopback callers get the session cookie with the page; LAN browsers must
                // pair through /pair before any API call succeeds.
                if (context.Request.RemoteEndPoint != null && IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address)) SetSessionCookie(context.Response);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The Origin header is matched case-insensitively, but the configured value is what gets
        /// echoed back. Vary: Origin keeps caches from reusing the response for another origin.
        /// </summary>
        private void ApplyCors(HttpListenerContext context)
        {
            var origin = context.Request.Headers["Origin"];
            if (allowedOrigin == null || !string.Equals(origin, allowedOrigin, StringComparison.OrdinalIgnoreCase)) return;
            context.Response.Headers["Access-Control-Allow-Origin"] = allowedOrigin;
            context.Response.Headers["Vary"] = "Origin";
            context.Response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type";
            context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        }

        private void SetSessionCookie(HttpListenerResponse response)
        {
            // The cookie carries only the session token. HttpOnly keeps it away from page script,
            // and SameSite=Strict keeps other sites from sending it.
            response.Headers.Add("Set-Cookie", "SQLWIRE_SESSION=" + browserSessionToken + "; Path=/; HttpOnly; SameSite=Strict" + (secureCookies ? "; Secure" : string.Empty));
        }

        private static void Validate(BrowserExecuteRequest request)
        {
            ValidateConnection(request.server, request.database, request.authentication);
            if (string.IsNullOrWhiteSpace(request.query)) throw new ArgumentException("query is required.");
            // The limit counts UTF-16 characters in the query string, not bytes.
            if (request.query.Length > 250000) throw new ArgumentException("query exceeds the 250,000 character limit.");
        }

        /// <summary>
        /// Server names may have up to 200 characters and database names up to 128. Only Windows
        /// authentication is accepted, ignoring case and surrounding spaces, so " Windows " passes
        /// while a null authentication object or mode fails.
        /// </summary>
        private static void ValidateConnection(string server, string database, BrowserAuthentication authentication)
        {
            if (string.IsNullOrWhiteSpace(server)) throw new ArgumentException("server is required.");
            if (string.IsNullOrWhiteSpace(database)) throw new ArgumentException("database is required.");
            if (server.Length > 200 || database.Length > 128) throw new ArgumentException("server or database name is too long.");
            if (!string.Equals(authentication?.mode?.Trim(), "windows", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("SQLWire only accepts Windows authentication from the Visual Studio process.");
        }

        /// <summary>
        /// The request's declared encoding is used, falling back to UTF-8. A body that deserializes
        /// to null, such as the literal null, throws InvalidDataException, which HandleAsync
        /// reports as invalid_json.
        /// </summary>
        private async Task<T> ReadJsonAsync<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync().ConfigureAwait(false);
                var value = json.Deserialize<T>(text);
                if (value == null) throw new InvalidDataException("The request body is not valid JSON.");
                return value;
            }
        }

        internal static string BuildConnectionString(BrowserExecuteRequest request)
            => BuildConnectionString(request.server, request.database, request.options);

        /// <summary>
        /// Integrated security is always used, with a ten-second connect timeout. Without options,
        /// encryption is on and the server certificate is not trusted blindly. Server and database
        /// pass through the builder as values rather than being spliced into the string.
        /// </summary>
        private static string BuildConnectionString(string server, string database, BrowserExecuteOptions requestedOptions)
        {
            var opts = requestedOptions ?? new BrowserExecuteOptions();
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                ApplicationName = "SQLWire",
                ConnectTimeout = 10,
                Encrypt = opts.encrypt,
                TrustServerCertificate = opts.trustServerCertificate,
                IntegratedSecurity = true
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// A blank name becomes the default. Otherwise only the last path segment is kept, invalid
        /// characters become "-", and ".xlsx" is appended if missing; for example "reports/q1
        /// results" gives "q1 results.xlsx".
        /// </summary>
        private static string SafeFileName(string requested)
        {
            var value = string.IsNullOrWhiteSpace(requested) ? "sqlwire-results.xlsx" : Path.GetFileName(requested);
            foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
            if (!value.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) value += ".xlsx";
            return value;
        }

        /// <summary>
        /// DBNull becomes null, byte arrays become Base64 and dates use the round-trip "O" form.
        /// GUIDs use the hyphenated "D" form and TimeSpans the constant "c" form, such as
        /// 1.02:03:04. Any other value is passed through for the serializer.
        /// </summary>
        private static object NormalizeValue(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is byte[] bytes) return Convert.ToBase64String(bytes);
            if (value is DateTime date) return date.ToString("O");
            if (value is DateTimeOffset offset) return offset.ToString("O");
            if (value is Guid guid) return guid.ToString("D");
            if (value is TimeSpan time) return time.ToString("c");
            return value;
        }

        private async Task WriteJsonAsync(HttpListenerResponse response, HttpStatusCode statusCode, object body)
        {
            // The whole body is serialized first so Content-Length is known before the status and
            // headers are sent.
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            response.StatusCode = (int)statusCode;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancelling first makes the exception filters in ListenAsync see the cancellation and
        /// exit the loop instead of logging the error. The token source is disposed last.
        /// </summary>
        public void Dispose()
        {
            stopping.Cancel();
            if (listener.IsListening) listener.Stop();
            listener.Close();
            stopping.Dispose();
        }
    }

    /// <summary>
    /// Property names are lower case to match the JSON field names the serializer maps them from.
    /// </summary>
    public sealed class BrowserExecuteRequest
    {
        public string server { get; set; }
        public string database { get; set; }
        public BrowserAuthentication authentication { get; set; }
        public string query { get; set; }
        public BrowserExecuteOptions options { get; set; }
    }

    public sealed class BrowserAuthentication
    {
        public string mode { get; set; }
    }

    public sealed class BrowserExecuteOptions
    {
        /// <summary>
        /// Defaults apply only when options are sent without these fields; a missing options object
        /// gets the same defaults through BuildConnectionString, apart from the row cap in
        /// /execute.
        /// </summary>
        public bool encrypt { get; set; } = true;
        public bool trustServerCertificate { get; set; }
        public int? breakpointLine { get; set; }
        public int maximumRowsPerResult { get; set; } = 200;
    }

    /// <summary>
    /// Returned by the debug controller for every debug route. The empty-array defaults serialize
    /// as [] rather than null.
    /// </summary>
    public sealed class BrowserDebugState
    {
        public string status { get; set; } = "unknown";
        public string document { get; set; }
        public int? line { get; set; }
        public string function { get; set; }
        public string source { get; set; }
        public string message { get; set; }
        public BrowserDebugVariable[] locals { get; set; } = Array.Empty<BrowserDebugVariable>();
        public BrowserDebugResultSet[] resultSets { get; set; } = Array.Empty<BrowserDebugResultSet>();
    }

    /// <summary>
    /// Used both for query results sent to the page and for result sets posted back for XLSX
    /// export.
    /// </summary>
    public sealed class BrowserDebugResultSet
    {
        public string[] columns { get; set; } = Array.Empty<string>();
        public object[][] rows { get; set; } = Array.Empty<object[]>();
        public bool truncated { get; set; }
    }

    public sealed class BrowserDebugVariable
    {
        public string name { get; set; }
        public string value { get; set; }
        public string type { get; set; }
    }

    public sealed class BrowserSchemaRequest
    {
        public string server { get; set; }
        public string database { get; set; }
        public BrowserAuthentication authentication { get; set; }
        public BrowserExecuteOptions options { get; set; }
    }
    /// <summary>
    /// The result sets default to an empty array when the field is omitted from the posted JSON.
    /// </summary>
    public sealed class BrowserExportRequest
    {
        public string fileName { get; set; }
        public BrowserDebugResultSet[] resultSets { get; set; } = Array.Empty<BrowserDebugResultSet>();
    }

    /// <summary>
    /// A missing licence value is passed to Import as an empty string.
    /// </summary>
    public sealed class BrowserLicenseImportRequest
    {
        public string license { get; set; }
    }

}
