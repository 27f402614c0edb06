/*
 * Hosts a Visual Studio package that registers four menu commands and runs a browser command
 * listener on port 17843, first bound to loopback at load and rebound to a LAN prefix when a
 * pairing link is opened. Three kinds of token reach the listener: an API token from an
 * environment variable or a stored file, a stored browser session token, and a fresh pairing token
 * for each link. HTTPS needs two things: a machine-wide configuration written by an elevated
 * PowerShell script, and a per-user preference set by the toggle command. OpenBrowser checks both
 * before choosing the secure prefix. A separate command runs a query taken from environment
 * variables and prints the result sets to a custom output pane.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace SqlDebugger.Poc.Extension
{
    /// <summary>
    /// Background loading plus the BackgroundLoad auto-load flag lets InitializeAsync begin off the
    /// UI thread, so it switches to the main thread itself before touching any service.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("SQLWire", "Focused SQL Server query, IntelliSense, debugging, and XLSX export workbench", "1.0.0")]
    [ProvideMenuResource("Menus.ctmenu", 2)]
    [ProvideAutoLoad("{E80EF1CB-6D64-4609-8FAA-FEACFD3BC89F}", PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(PackageGuidString)]
    public sealed class SqlDebuggerPackage : AsyncPackage
    {
        /// <summary>
        /// One instance is handed to every listener that RestartBrowserListener builds, so it
        /// outlives listener restarts.
        /// </summary>
        private readonly ProductLicenseService licenseService = new ProductLicenseService();
        /// <summary>
        /// The environment variable wins when set. Otherwise the token persisted in
        /// browser-access.token is reused, so it stays stable across restarts unless that file is
        /// deleted or cannot be read or written.
        /// </summary>
        private readonly string apiToken = Environment.GetEnvironmentVariable("SQLDEBUG_API_TOKEN")
            ?? LoadOrCreateBrowserToken("browser-access.token");
        /// <summary>
        /// Paired and loopback browsers get this stored token, never apiToken, so a browser holds
        /// no API credential and deleting the file ends every browser session.
        /// </summary>
        private readonly string browserSessionToken = LoadOrCreateBrowserToken("browser-session.token");
        /// <summary>
        /// Holds at most one listener; RestartBrowserListener replaces it and Dispose releases it.
        /// </summary>
        private BrowserCommandListener? browserListener;
        /// <summary>
        /// Stays null when any of the three shell services in InitializeAsync is missing, in which
        /// case RestartBrowserListener throws.
        /// </summary>
        private IBrowserDebugController? debugController;
        /// <summary>
        /// Set by a failed start or a failed OpenBrowser, cleared by a successful OpenBrowser, and
        /// displayed by ShowListenerError.
        /// </summary>
        private string? listenerStartupError;
        public const string PackageGuidString = "5ba2ab15-8be6-4d51-835c-b850a5d79c1d";
        /// <summary>
        /// The command ids below are registered under this GUID, so they pair with the ids declared
        /// in the menu resource registered by ProvideMenuResource.
        /// </summary>
        private static readonly Guid CommandSet = new Guid("728d54c0-5ae7-4771-952a-06e34ea1e307");
        private const int OpenBrowserCommandId = 0x0100;
        private const int InstallSslCertificateCommandId = 0x0101;
        private const int UseSslCommandId = 0x0102;
        private const int RunConfiguredQueryCommandId = 0x0103;
        /// <summary>
        /// All three prefixes share port 17843; the LAN forms use the "+" wildcard host to accept
        /// any local address, while the loopback form accepts only 127.0.0.1.
        /// </summary>
        private const string LoopbackPrefix = "http://127.0.0.1:17843/";
        private const string LanListenerPrefix = "http://+:17843/";
        private const string SecureLanListenerPrefix = "https://+:17843/";
        /// <summary>
        /// Used only when SQLDEBUG_QUERY is not set.
        /// </summary>
        private const string DefaultQuery = "SELECT @@SERVERNAME AS ServerName, DB_NAME() AS DatabaseName, SUSER_SNAME() AS LoginName, SYSDATETIME() AS ServerTime;";
        /// <summary>
        /// Fixed pane GUID, so repeated CreatePane and GetPane calls address the same output pane.
        /// </summary>
        private static readonly Guid OutputPaneGuid = new Guid("7e553d89-5d93-4452-a4cf-777f8503344a");

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Without the menu command service the package returns early and creates no
            // controller, commands or listener.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is not OleMenuCommandService commandService)
                return;

            var dte = await GetServiceAsync(typeof(SDTE)) as DTE2;
            var runningDocuments = await GetServiceAsync(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
            var monitorSelection = await GetServiceAsync(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
            // All three services are required; if any is missing, no commands are added and no
            // listener starts.
            if (dte != null && runningDocuments != null && monitorSelection != null)
            {
                debugController = new VisualStudioDebugController(JoinableTaskFactory, dte, runningDocuments, monitorSelection);
                AddCommand(commandService, OpenBrowserCommandId, OpenBrowser);
                AddCommand(commandService, InstallSslCertificateCommandId, InstallSslCertificate);
                AddSslToggleCommand(commandService);
                // The query runs fire-and-forget through the joinable task factory, so the menu
                // handler returns immediately and the discarded task is not awaited.
                AddCommand(commandService, RunConfiguredQueryCommandId, () => _ = JoinableTaskFactory.RunAsync(RunConfiguredQueryAsync));
                try
                {
                    // The loopback listener starts with no pairing token. A failure is stored
                    // rather than thrown so that package load still completes.
                    RestartBrowserListener(LoopbackPrefix, null);
                }
                catch (Exception ex)
                {
                    listenerStartupError = ex.GetBaseException().Message;
                }
            }
        }

        /// <summary>
        /// Adapts a parameterless handler by ignoring the menu event's sender and arguments.
        /// </summary>
        private static void AddCommand(OleMenuCommandService commandService, int commandId, Action handler)
            => commandService.AddCommand(new OleMenuCommand((_, _) => handler(), new CommandID(CommandSet, commandId)));

        private void AddSslToggleCommand(OleMenuCommandService commandService)
        {
            var command = new OleMenuCommand((_, _) =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                ToggleSsl();
            }, new CommandID(CommandSet, UseSslCommandId));
            // The check mark is recomputed from the preference file each time the menu is queried,
            // so it follows the persisted setting rather than cached state.
            command.BeforeQueryStatus += (_, _) => command.Checked = SslCertificateSetup.IsEnabled;
            commandService.AddCommand(command);
        }

        /// <summary>
        /// Disposes the old listener before building the new one, so the shared port is released
        /// first. The field is assigned only after Start succeeds, which leaves it null when Start
        /// throws.
        /// </summary>
        private void RestartBrowserListener(string prefix, string? pairingToken)
        {
            if (debugController == null)
                throw new InvalidOperationException("The SQLWire debugger controller is unavailable.");

            browserListener?.Dispose();
            browserListener = null;
            // Read on every restart and passed through unchanged, null when unset.
            string? allowedOrigin = Environment.GetEnvironmentVariable("SQLDEBUG_ALLOWED_ORIGIN");
            var next = new BrowserCommandListener(prefix, apiToken, browserSessionToken, pairingToken, allowedOrigin,
                LogListenerMessage, debugController, licenseService);
            next.Start();
            browserListener = next;
        }
        /// <summary>
        /// Reuses the running listener when its prefix matches and only registers another pairing
        /// token; otherwise it builds a new listener seeded with that token. For example, the
        /// loopback listener from load never matches the wildcard prefix, so the first link
        /// rebuilds. A second link with the same SSL setting reuses it, and a link after toggling
        /// SSL rebuilds again.
        /// </summary>
        private void EnsureBrowserListener(string prefix, string pairingToken)
        {
            string normalizedPrefix = prefix.EndsWith("/", StringComparison.Ordinal) ? prefix : prefix + "/";
            if (browserListener != null && string.Equals(browserListener.Prefix, normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                browserListener.AddPairingToken(pairingToken);
                return;
            }
            RestartBrowserListener(normalizedPrefix, pairingToken);
        }

        private void OpenBrowser()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                IPAddress? address = FindPrimaryLanAddress();
                // A new pairing token is created for every link, so each invocation hands out a
                // different one.
                string token = CreateToken();
                bool secure = SslCertificateSetup.IsEnabled;
                // HTTPS is used only when the preference is on and the configuration matches the
                // current LAN address. Otherwise the throw lands in the catch below and is shown
                // as a listener error.
                if (secure && !SslCertificateSetup.IsConfigured(address))
                    throw new InvalidOperationException(
                        $"SSL is enabled, but no valid SQLWire certificate is configured for the current LAN address ({address}). Choose Tools > SQLWire: Install Certificate for SSL, or turn off Tools > SQLWire: Use SSL for Workbench.");
                EnsureBrowserListener(secure ? SecureLanListenerPrefix : LanListenerPrefix, token);
                var scheme = secure ? "https" : "http";
                // The token travels in the URL fragment, which browsers do not send in HTTP
                // requests.
                string url = $"{scheme}://{address}:17843/#pair={token}";
                Clipboard.SetText(url);
                // A successful link clears any earlier startup failure.
                listenerStartupError = null;
                VsShellUtilities.ShowMessageBox(this,
                    "A workbench pairing link was copied to the clipboard:\r\n\r\n" + url
                    + "\r\n\r\n" + (secure
                        ? "SSL is enabled. A different LAN computer must trust the exported SQLWire root certificate once before its browser will accept this address."
                        : "This link uses unencrypted HTTP. Install the SSL certificate and enable Use SSL for Workbench from the Tools menu to use HTTPS.")
                    + "\r\n\r\nPaste the link into a browser on this computer or another computer on the LAN. The link is valid for ten minutes. After pairing, that browser stays paired across refreshes and Visual Studio restarts.",
                    "SQLWire", OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                // Any failure here, including a missing LAN address or a bind failure, is stored
                // and shown through the same error dialog.
                listenerStartupError = ex.GetBaseException().Message;
                ShowListenerError();
            }
        }

        /// <summary>
        /// Reuses a stored token only when its trimmed text is at least 64 characters, the length
        /// CreateToken produces; an empty or shorter file is overwritten with a new token. If any
        /// file operation throws, a new in-memory token is returned, so the value then changes on
        /// every call and every run.
        /// </summary>
        private static string LoadOrCreateBrowserToken(string fileName)
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SQLWire");
            string path = Path.Combine(directory, fileName);
            try
            {
                if (File.Exists(path))
                {
                    string existing = File.ReadAllText(path).Trim();
                    if (existing.Length >= 64)
                        return existing;
                }
                Directory.CreateDirectory(directory);
                string token = CreateToken();
                File.WriteAllText(path, token, new UTF8Encoding(false));
                return token;
            }
            catch (Exception)
            {
                // Fall back to an in-memory token.
                return CreateToken();
            }
        }
        private void InstallSslCertificate()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                IPAddress? address = FindPrimaryLanAddress();
                var installation = SslCertificateSetup.Install(address);
                // A not-completed result means elevation was declined, so the command ends
                // silently with no error dialog.
                if (!installation.Completed)
                    return;
                string rootCertificatePath = installation.RootCertificatePath;
                // The "/select," argument opens Explorer with the exported certificate
                // highlighted; the process handle is released at once without waiting.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{rootCertificatePath}\"")
                {
                    UseShellExecute = true
                })?.Dispose();
                VsShellUtilities.ShowMessageBox(this,
                    "SSL was configured for localhost, this computer, and " + address + ".\r\n\r\n"
                    + "The public root certificate was exported to:\r\n" + rootCertificatePath + "\r\n\r\n"
                    + "Explorer has selected the file for you. Copy it to the other computer using a trusted method, double-click it, and choose Install Certificate > Current User > Place all certificates in the following store > Trusted Root Certification Authorities. Chrome and Edge will then trust SQLWire without remote administrator rights in the normal case. Never copy a private-key certificate.\r\n\r\n"
                    + "Next, enable Tools > SQLWire: Use SSL for Workbench. That checked setting is remembered until you turn it off.",
                    "SQLWire SSL Installed", OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                VsShellUtilities.ShowMessageBox(this,
                    "SQLWire could not configure SSL.\r\n\r\n" + ex.GetBaseException().Message,
                    "SQLWire SSL", OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        private void ToggleSsl()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // Disabling is always allowed, while enabling first requires a configuration that
                // matches the current LAN address.
                bool enable = !SslCertificateSetup.IsEnabled;
                if (enable && !SslCertificateSetup.IsConfigured(FindPrimaryLanAddress()))
                {
                    VsShellUtilities.ShowMessageBox(this,
                        "Install the SQLWire SSL certificate for the current LAN address before enabling SSL.\r\n\r\nChoose Tools > SQLWire: Install Certificate for SSL, approve UAC, then enable this option again.",
                        "SQLWire SSL", OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }
                // The new value applies only the next time a link is opened; the running listener
                // is not touched here.
                SslCertificateSetup.SetEnabled(enable);
                VsShellUtilities.ShowMessageBox(this,
                    enable
                        ? "SSL is enabled and will be used the next time you open the workbench. This setting will be remembered."
                        : "SSL is off. The workbench will use HTTP the next time it opens. This setting will be remembered.",
                    "SQLWire SSL", enable ? OLEMSGICON.OLEMSGICON_INFO : OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                VsShellUtilities.ShowMessageBox(this,
                    "SQLWire could not update the SSL preference.\r\n\r\n" + ex.GetBaseException().Message,
                    "SQLWire SSL", OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        private void ShowListenerError()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            VsShellUtilities.ShowMessageBox(this,
                "SQLWire could not start its browser service on port 17843.\r\n\r\n" + (listenerStartupError ?? "No additional error information is available."),
                "SQLWire", OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// Prefers the address the routing table would use to reach the probe, and only then falls
        /// back to a DNS lookup of the host name.
        /// </summary>
        private static IPAddress FindPrimaryLanAddress()
        {
            // A UDP socket does not transmit packets, but asks the routing table which interface
            // would be used to reach the local network.
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // SQLDEBUG_LAN_PROBE_ADDRESS replaces the public probe address, for machines
                    // that must not reach it.
                    socket.Connect(new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("SQLDEBUG_LAN_PROBE_ADDRESS") ?? "8.8.8.8"), 65530));
                    // A loopback result does not return here; it falls through to the DNS
                    // fallback.
                    if (socket.LocalEndPoint is IPEndPoint endpoint && !IPAddress.IsLoopback(endpoint.Address))
                        return endpoint.Address;
                }
            }
            catch (SocketException)
            {
                // Fall back to the first non-loopback, non-link-local IPv4 address below.
            }

            // Takes the first IPv4 host address that is neither loopback nor in 169.254.x.x, and
            // throws when there is none, so a null address is never returned.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address) && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                ?? throw new InvalidOperationException("No active IPv4 LAN address was found.");
        }
        /// <summary>
        /// Builds 32 random bytes and writes each one as two lowercase hex digits, 64 characters in
        /// all; for example 0x0A becomes "0a" and 0xFF becomes "ff".
        /// </summary>
        private static string CreateToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return string.Concat(bytes.Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Safe to call from any thread, because the write is queued onto the UI thread. The
        /// returned task is discarded, so a failure to reach the pane is not observed by the
        /// caller.
        /// </summary>
        private void LogListenerMessage(string message)
        {
            _ = JoinableTaskFactory.RunAsync(async () =>
            {
                IVsOutputWindowPane pane = await GetOutputPaneAsync();
                await WriteAsync(pane, message + "\r\n");
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the port held by the listener when the package is disposed.
                browserListener?.Dispose();
                browserListener = null;
            }
            base.Dispose(disposing);
        }

        private async Task RunConfiguredQueryAsync()
        {
            IVsOutputWindowPane pane = await GetOutputPaneAsync();

            // The pane methods below run on the UI thread, so the switch happens before them.
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            pane.Activate();
            pane.Clear();

            string? connectionString = Environment.GetEnvironmentVariable("SQLDEBUG_CONNECTION_STRING");
            string query = Environment.GetEnvironmentVariable("SQLDEBUG_QUERY") ?? DefaultQuery;

            // An unset, empty or whitespace-only value stops the command with guidance and makes
            // no connection attempt.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                pane.OutputString("SQLDEBUG_CONNECTION_STRING is not set.\r\nSet it as a user environment variable, restart Visual Studio, and run this command again.\r\n");
                return;
            }

            try
            {
                // Parsing the connection string throws on malformed input, and the catch below
                // reports it as FAIL.
                var builder = new SqlConnectionStringBuilder(connectionString);
                await WriteAsync(pane, $"Connecting to {builder.DataSource} / {builder.InitialCatalog}...\r\n");

                var result = await new SqlQueryRunner().ExecuteAsync(connectionString, query, 200, default(CancellationToken));
                await WriteAsync(pane, FormatResult(result));
                await WriteAsync(pane, "PASS: query completed successfully.\r\n");
            }
            catch (Exception ex)
            {
                // Each failure prints its exception type name and message, so parse, connect and
                // query errors share one FAIL format.
                await WriteAsync(pane, $"FAIL: {ex.GetType().Name}: {ex.Message}\r\n");
            }
        }

        private async Task<IVsOutputWindowPane> GetOutputPaneAsync()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            var outputWindow = await GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow
                ?? throw new InvalidOperationException("Visual Studio output service is unavailable.");

            var paneGuid = OutputPaneGuid;
            // Called on every use with the same GUID, then GetPane fetches the pane. When the pane
            // is cleared with the solution, later writes still find it.
            outputWindow.CreatePane(ref paneGuid, "SQLWire", fInitVisible: 1, fClearWithSolution: 1);
            outputWindow.GetPane(ref paneGuid, out IVsOutputWindowPane pane);
            return pane ?? throw new InvalidOperationException("Could not create the SQL Debugger output pane.");
        }

        private async Task WriteAsync(IVsOutputWindowPane pane, string text)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            pane.OutputString(text);
        }

        /// <summary>
        /// Prints a heading, a header row and one line per row for each result set, with cells
        /// joined by " | ". For example, one set with columns A and B and a row of 1 and null
        /// prints "Result set 1 (1 row(s))", "A | B" and "1 | NULL".
        /// </summary>
        private static string FormatResult(QueryResult result)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < result.ResultSets.Count; i++)
            {
                ResultSet set = result.ResultSets[i];
                builder.AppendLine($"Result set {i + 1} ({set.Rows.Count} row(s))");
                builder.AppendLine(string.Join(" | ", set.Columns));
                foreach (IReadOnlyList<object?> row in set.Rows)
                {
                    for (int j = 0; j < row.Count; j++)
                    {
                        if (j > 0) builder.Append(" | ");
                        // Null references print as NULL; all other values use invariant-culture
                        // formatting, so numbers and dates do not vary with the user's locale.
                        builder.Append(row[j] is null ? "NULL" : Convert.ToString(row[j], CultureInfo.InvariantCulture) ?? "NULL");
                    }
                    builder.AppendLine();
                }
            }

            // A negative count, which ADO.NET reports when no rows were changed by an update,
            // insert or delete, is left out.
            if (result.RecordsAffected >= 0)
                builder.AppendLine($"Records affected: {result.RecordsAffected}");
            return builder.ToString();
        }
    }

    /// <summary>
    /// Keeps the machine-wide certificate configuration under CommonApplicationData and the
    /// per-user on/off preference under LocalApplicationData. Each has two candidate paths, and the
    /// first is read when its file exists.
    /// </summary>
    internal static class SslCertificateSetup
    {
        private const string ConfigurationFileName = "ssl.config";

        private static string ConfigurationDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SQLWire");

        private static string ConfigurationPath => Path.Combine(
            ConfigurationDirectory, ConfigurationFileName);

        private static string LegacyConfigurationDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DB Renlerix");

        private static string LegacyConfigurationPath => Path.Combine(
            LegacyConfigurationDirectory, ConfigurationFileName);

        /// <summary>
        /// Reads the first path when its file exists, and otherwise the second, even when neither
        /// exists.
        /// </summary>
        private static string ActiveConfigurationPath => File.Exists(ConfigurationPath)
            ? ConfigurationPath : LegacyConfigurationPath;

        /// <summary>
        /// Parses key=value lines, splitting at the first '=' only so values may contain '='; lines
        /// without '=' are dropped. The address and computer name must both match, ignoring case,
        /// before the thumbprint is looked up. A missing file, a duplicate key that makes
        /// ToDictionary throw, or a null address all end in the catch and return false.
        /// </summary>
        public static bool IsConfigured(IPAddress address)
        {
            try
            {
                var values = File.ReadAllLines(ActiveConfigurationPath)
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
                if (!values.TryGetValue("address", out string? configuredAddress)
                    || !string.Equals(configuredAddress, address.ToString(), StringComparison.OrdinalIgnoreCase)
                    || !values.TryGetValue("computer", out string? configuredComputer)
                    || !string.Equals(configuredComputer, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    || !values.TryGetValue("thumbprint", out string? thumbprint))
                    return false;

                // validOnly is true, so a matching certificate counts only if it validates, holds
                // a private key and expires more than one day from now.
                using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true)
                    .OfType<X509Certificate2>()
                    .Any(certificate => certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now.AddDays(1));
            }
            catch (Exception)
            {
                return false;
            }
        }
        private static string PreferenceDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SQLWire");

        private static string PreferencePath => Path.Combine(PreferenceDirectory, "ssl.enabled");
        private static string LegacyPreferencePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DB Renlerix", "ssl.enabled");

        /// <summary>
        /// True only when the trimmed file text is "true" in any case. A missing file raises
        /// FileNotFoundException, an IOException, and so reads as false; other exception types
        /// propagate.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                try { return string.Equals(File.ReadAllText(File.Exists(PreferencePath) ? PreferencePath : LegacyPreferencePath).Trim(), "true", StringComparison.OrdinalIgnoreCase); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }
        }

        /// <summary>
        /// Writes only the first preference path. Once written, that file exists, so IsEnabled no
        /// longer reads the second path.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            Directory.CreateDirectory(PreferenceDirectory);
            File.WriteAllText(PreferencePath, enabled ? "true" : "false");
        }
        /// <summary>
        /// Runs the PowerShell script from the Tools folder beside the extension assembly with
        /// elevation, then checks the result with IsConfigured. It copies the exported root
        /// certificate to the desktop, overwriting any earlier copy.
        /// </summary>
        public static InstallResult Install(IPAddress address)
        {
            string script = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                "Tools", "InstallSslCertificate.ps1");
            if (!File.Exists(script))
                throw new FileNotFoundException("The SSL installation script is missing from the extension.", script);

            string account = WindowsIdentity.GetCurrent().Name;
            var start = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) +
                    " -Address " + Quote(address.ToString()) + " -Account " + Quote(account) +
                    " -AppId " + Quote(SqlDebuggerPackage.PackageGuidString),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Normal
            };
            try
            {
                using (var process = Process.Start(start) ?? throw new InvalidOperationException("Windows did not start the SSL installer."))
                {
                    // Blocks the calling thread, the UI thread for the menu command, until the
                    // script exits.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("The elevated SSL installer did not complete successfully (exit code " + process.ExitCode + ").");
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return new InstallResult { Completed = false };
            }
            // A zero exit code alone is not trusted; the configuration and certificate store are
            // checked again.
            if (!IsConfigured(address))
                throw new InvalidOperationException("The certificate was not found after installation. Run the command again and approve the administrator prompt.");
            string rootPath = Path.Combine(ConfigurationDirectory, "sqlwire-root.cer");
            string legacyRootPath = Path.Combine(LegacyConfigurationDirectory, "db-renlerix-root.cer");
            string sourceRootPath = File.Exists(rootPath) ? rootPath : legacyRootPath;
            string desktopRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SQLWire Remote Browser Trust.cer");
            // File.Copy throws when neither source file exists. The exception reaches the caller's
            // error dialog even though the certificate is already installed.
            File.Copy(sourceRootPath, desktopRootPath, true);
            return new InstallResult { Completed = true, RootCertificatePath = desktopRootPath };
        }
        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes inner quotes; for example, a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
        /// <summary>
        /// RootCertificatePath stays empty unless Completed is true.
        /// </summary>
        internal sealed class InstallResult
        {
            public bool Completed { get; set; }
            public string RootCertificatePath { get; set; } = string.Empty;
        }
    }
}
