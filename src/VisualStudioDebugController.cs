/*
 * Drives a Visual Studio SQL debug session for a browser-facing controller. StartAsync writes the
 * query to a temporary .sql file and opens it. It then attaches an SSDT connection strategy
 * through reflection, sets a breakpoint and runs the execute-with-debugger command, then polls the
 * debugger until it breaks or ends. The step and stop calls reuse WaitForBreakOrEndAsync and
 * FinalizeCompletedStateAsync, which snapshot debugger state and SSDT grid results through
 * CaptureState. A session version counter, bumped on each start, lets late async work from an
 * earlier session see that it is stale. That work then skips publishing completedState and leaves
 * the newer document open. While a session runs, a background loop dismisses "Find Source" dialogs
 * for .sql files.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Text;

namespace SqlDebugger.Poc.Extension
{
    internal sealed class VisualStudioDebugController : IBrowserDebugController
    {
        /// <summary>
        /// Shorthand for the splitter lookups, which add BindingFlags.Public where public members
        /// must also match.
        /// </summary>
        private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// These are Win32 message numbers: WM_COMMAND (0x0111) and BM_CLICK (0x00F5).
        /// DialogResultCancel is IDCANCEL, sent as the WM_COMMAND word parameter when no Cancel
        /// button is found.
        /// </summary>
        private const uint WindowMessageCommand = 0x0111;
        private const uint ButtonMessageClick = 0x00F5;
        private const int DialogResultCancel = 2;
        /// <summary>
        /// The frame's view-helper object is searched for the tabbed editor pane alongside the
        /// DocView object.
        /// </summary>
        private const int FrameEditorPropertyId = (int)__VSFPROPID.VSFPROPID_ViewHelper;

        /// <summary>
        /// Shared callback shape for EnumWindows and EnumChildWindows; returning false stops the
        /// enumeration early.
        /// </summary>
        private delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

        /// <summary>
        /// These user32 imports serve the Find Source dialog guard loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parentWindow, EnumWindowsCallback callback, IntPtr parameter);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int maximumCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wordParameter, IntPtr longParameter);

        private readonly JoinableTaskFactory joinableTaskFactory;
        private readonly DTE2 dte;
        private readonly IVsRunningDocumentTable runningDocuments;
        private readonly IVsMonitorSelection monitorSelection;
        /// <summary>
        /// Per-session state: the temporary script path, the SSDT auxiliary document data and the
        /// reflected completion subscription. CloseTemporaryScriptDocumentAsync and
        /// UnsubscribeFromExecutionCompleted clear them when a session ends.
        /// </summary>
        private string activeScriptPath;
        private object activeAuxiliaryDocData;
        private object activeQueryExecutor;
        private EventInfo executionCompletedEvent;
        private Delegate executionCompletedHandler;
        /// <summary>
        /// Once non-null, GetStateAsync, WaitForBreakOrEndAsync and FinalizeCompletedStateAsync
        /// return this directly. It is accessed through Volatile because the completion handler can
        /// finalize on another thread, and StartAsync resets it to null.
        /// </summary>
        private BrowserDebugState completedState;
        /// <summary>
        /// Token source for the dialog guard loop; each StartFindSourceDialogGuard call cancels and
        /// replaces it.
        /// </summary>
        private CancellationTokenSource sourceDialogGuardCancellation;
        /// <summary>
        /// Incremented once per StartAsync. Async work captures the value and compares it again
        /// later, so finalization or cleanup from an older session does nothing once a newer
        /// session has started.
        /// </summary>
        private int debugSessionVersion;
        /// <summary>
        /// Holds the last non-empty capture, returned whenever a later capture comes back empty or
        /// fails with a transient error.
        /// </summary>
        private BrowserDebugResultSet[] lastCapturedResultSets = Array.Empty<BrowserDebugResultSet>();
        /// <summary>
        /// Per-result-set row cap for CaptureResultSets, overwritten from the request options on
        /// each start.
        /// </summary>
        private int activeMaximumRowsPerResult = 200;

        public VisualStudioDebugController(JoinableTaskFactory joinableTaskFactory, DTE2 dte, IVsRunningDocumentTable runningDocuments, IVsMonitorSelection monitorSelection)
        {
            this.joinableTaskFactory = joinableTaskFactory;
            this.dte = dte;
            this.runningDocuments = runningDocuments;
            this.monitorSelection = monitorSelection;
        }

        public async Task<BrowserDebugState> StartAsync(BrowserExecuteRequest request)
        {
            // Starting is allowed in design mode, or in run mode only when the SSDT executor
            // reports false for IsExecuting. An unknown (null) executing state in run mode is
            // rejected, because null == false is false.
            dbgDebugMode initialMode = dte.Debugger.CurrentMode;
            if (initialMode != dbgDebugMode.dbgDesignMode &&
                !(initialMode == dbgDebugMode.dbgRunMode && IsActiveSqlExecutionRunning() == false))
                throw new InvalidOperationException("A Visual Studio debug session is already active.");

            // The previous session's temporary tab must close before the increment below. Passing
            // the current version makes the close count as current; after the increment it would
            // return immediately as stale.
            await CloseTemporaryScriptDocumentAsync(Volatile.Read(ref debugSessionVersion)).ConfigureAwait(false);

            // The temp-directory location, file-name prefix and .sql extension are exactly what
            // IsOwnedTemporaryScript checks before the file may be closed and deleted.
            var scriptPath = Path.Combine(Path.GetTempPath(), "SqlDebuggerPoc-" + Guid.NewGuid().ToString("N") + ".sql");
            File.WriteAllText(scriptPath, request.query);
            activeScriptPath = scriptPath;
            // After this increment, any pending finalization or cleanup from the prior session
            // sees a mismatched version and stops.
            Interlocked.Increment(ref debugSessionVersion);
            completedState = null;
            lastCapturedResultSets = Array.Empty<BrowserDebugResultSet>();
            // A missing option gives 200 rows; 0 or a negative value is clamped to 1.
            activeMaximumRowsPerResult = Math.Max(1, request.options?.maximumRowsPerResult ?? 200);
            // The guard starts before the file opens, so dialogs raised during startup are
            // dismissed too.
            StartFindSourceDialogGuard();

            await joinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                var window = dte.ItemOperations.OpenFile(scriptPath, EnvDTE.Constants.vsViewKindPrimary);
                window.Activate();
                // After the 1.5 s pause, ConfigureAwait(false) resumes on a pool thread, so the
                // next line switches back to the main thread. The window is activated again
                // because ConnectActiveSqlEditor and the splitter step read the active document
                // and frame.
                await Task.Delay(1500).ConfigureAwait(false);
                await joinableTaskFactory.SwitchToMainThreadAsync();
                window.Activate();
                ConnectActiveSqlEditor(scriptPath, request);
                // Runs after the connection is attached and reads the active document frame, so
                // the script window must still be the active one.
                SuppressBrokenSsdtResultsSplitterTransition();

                // The breakpoint is placed by moving the caret to the requested line (at least 1)
                // and toggling it there. If the active document exposes no text selection, no
                // breakpoint is set, but execution still starts.
                if (dte.ActiveDocument?.Selection is TextSelection selection)
                {
                    selection.GotoLine(Math.Max(1, request.options?.breakpointLine ?? 1), false);
                    dte.ExecuteCommand("Debug.ToggleBreakpoint");
                }
                dte.ExecuteCommand("SQL.ExecuteWithDebugger");
            }
            catch (Exception exception)
            {
                // The dialog guard is stopped on failure, and only the base exception's message is
                // carried into the wrapper.
                sourceDialogGuardCancellation?.Cancel();
                throw new InvalidOperationException("SSDT debugger startup failed: " + exception.GetBaseException().Message);
            }

            // With a 5 s returnRunningAfter, a session that has not broken after about 5 s returns
            // a "running" state instead of waiting the full 30 s. A session that has already ended
            // is finalized before then.
            return await WaitForBreakOrEndAsync("Debugger did not stop on the selected statement within 30 seconds.", TimeSpan.FromSeconds(5));
        }

        public async Task<BrowserDebugState> GetStateAsync()
        {
            // After completion, this returns without touching the UI thread.
            var finalState = Volatile.Read(ref completedState);
            if (finalState != null)
                return finalState;

            await joinableTaskFactory.SwitchToMainThreadAsync();
            return CaptureState();
        }

        public async Task<BrowserDebugState> StepOverAsync()
        {
            await joinableTaskFactory.SwitchToMainThreadAsync();
            // StepOver(false) returns without waiting, and WaitForBreakOrEndAsync polls for the
            // next break or for the end of execution.
            if (dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                throw new InvalidOperationException("Step Over requires a paused debug session.");

            dte.Debugger.StepOver(false);
            return await WaitForBreakOrEndAsync("Step Over did not complete within 30 seconds.");
        }

        public async Task<BrowserDebugState> StepIntoAsync()
        {
            await joinableTaskFactory.SwitchToMainThreadAsync();
            // Like Step Over, this requires break mode and polls for the outcome without a
            // running-state cutoff.
            if (dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                throw new InvalidOperationException("Step Into requires a paused debug session.");

            dte.Debugger.StepInto(false);
            return await WaitForBreakOrEndAsync("Step Into did not complete within 30 seconds.");
        }

        public async Task<BrowserDebugState> StopAsync()
        {
            await joinableTaskFactory.SwitchToMainThreadAsync();
            // Stop is issued unless the debugger is in design mode or the executor reports it is
            // idle; an unknown state counts as running. If the command throws a COMException, the
            // code falls back to Debugger.Stop.
            if (dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode && IsActiveSqlExecutionRunning() != false)
            {
                try { dte.ExecuteCommand("Debug.StopDebugging"); }
                catch (COMException) { dte.Debugger.Stop(false); }
            }
            // If the snapshot already shows "stopped", finalization collects results and closes
            // the tab. Otherwise the running or paused snapshot is returned, and the completion
            // event handler finalizes later.
            var state = CaptureState("stop requested; Visual Studio may complete it asynchronously");
            sourceDialogGuardCancellation?.Cancel();
            return state.status == "stopped"
                ? await FinalizeCompletedStateAsync("SQL execution stopped", Volatile.Read(ref debugSessionVersion)).ConfigureAwait(false)
                : state;
        }

        /// <summary>
        /// The stage variable names the step in progress, so the wrapped exception says where the
        /// SSDT wiring failed.
        /// </summary>
        private void ConnectActiveSqlEditor(string scriptPath, BrowserExecuteRequest request)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var stage = "find SQL document";
            try
            {
                // The docData out value is a raw IUnknown pointer. It is released in the finally
                // once GetObjectForIUnknown has produced a managed wrapper, so the pointer's
                // reference is not leaked.
                ErrorHandler.ThrowOnFailure(runningDocuments.FindAndLockDocument(0, scriptPath, out var hierarchy,
                    out _, out var docData, out _));
                if (docData == IntPtr.Zero)
                    throw new InvalidOperationException("Visual Studio did not expose the SQL document data.");

                object document;
                try { document = Marshal.GetObjectForIUnknown(docData); }
                finally { Marshal.Release(docData); }

                // The SSDT extension folders are located relative to the directory of the running
                // IDE executable.
                var installationPath = Path.GetDirectoryName(dte.FullName)
                    ?? throw new InvalidOperationException("Could not locate the Visual Studio installation.");
                var sqlEditorExtension = Path.Combine(installationPath, "Extensions", "Microsoft", "SQLEditor");
                var sqlCommonExtension = Path.Combine(installationPath, "Extensions", "Microsoft", "SQLCommon");
                var sqlEditorTools = LoadAssembly("Microsoft.VisualStudio.Data.Tools.SqlEditor",
                    Path.Combine(sqlEditorExtension, "Microsoft.VisualStudio.Data.Tools.SqlEditor.dll"));
                stage = "load SSDT connection assemblies";
                var regServerEnum = LoadAssembly("Microsoft.SqlServer.RegSvrEnum",
                    Path.Combine(sqlCommonExtension, "Microsoft.SqlServer.RegSvrEnum.dll"));
                // The package singleton is read from a static non-public Instance property; null
                // means the package has not loaded yet.
                var packageType = sqlEditorTools.GetType("Microsoft.VisualStudio.Data.Tools.SqlEditor.VSIntegration.SqlEditorPackage", throwOnError: true)!;
                var package = packageType.GetProperty("Instance", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                    ?? throw new InvalidOperationException("The SSDT SQL editor package is not loaded.");
                stage = "initialize SSDT document data";
                // A missing EnsureAuxilliaryDocData method is skipped silently because of the ?.
                // call. The GetAuxillaryDocData result, however, must be non-null.
                packageType.GetMethod("EnsureAuxilliaryDocData", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(package, new object[] { hierarchy, scriptPath, document });
                activeAuxiliaryDocData = packageType.GetMethod("GetAuxillaryDocData", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(package, new object[] { document })
                    ?? throw new InvalidOperationException("SSDT auxiliary document data was not available.");
                var strategyType = sqlEditorTools.GetType("Microsoft.VisualStudio.Data.Tools.SqlEditor.DataModel.DefaultSqlEditorStrategy", throwOnError: true)!;
                stage = "create SSDT editor strategy";
                // The connection uses Windows integrated security. Encryption defaults to on and
                // certificate trust defaults to off when the options leave them unset.
                var server = NormalizeDebugServerName(request.server);
                var connectionString = new SqlConnectionStringBuilder
                {
                    DataSource = server,
                    InitialCatalog = request.database,
                    IntegratedSecurity = true,
                    Encrypt = request.options?.encrypt ?? true,
                    TrustServerCertificate = request.options?.trustServerCertificate ?? false,
                    ApplicationName = "SQLWire"
                }.ConnectionString;
                // This looks for a non-public constructor that takes a Microsoft.Data.SqlClient
                // builder and a bool. It matches by full type name because that type comes from
                // the SSDT assemblies, not from the System.Data.SqlClient reference used here.
                var stringBuilderConstructor = strategyType.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(constructor =>
                    {
                        var parameters = constructor.GetParameters();
                        return parameters.Length == 2
                            && parameters[0].ParameterType.FullName == "Microsoft.Data.SqlClient.SqlConnectionStringBuilder"
                            && parameters[1].ParameterType == typeof(bool);
                    });
                object connectionInfo;
                if (stringBuilderConstructor is not null)
                {
                    // The SSDT builder type is created from the connection string through its
                    // string constructor.
                    var sqlClientBuilder = Activator.CreateInstance(stringBuilderConstructor.GetParameters()[0].ParameterType, connectionString)
                        ?? throw new InvalidOperationException("Could not create the SSDT Microsoft.Data.SqlClient connection builder.");
                    connectionInfo = stringBuilderConstructor.Invoke(new object[] { sqlClientBuilder, true });
                }
                else
                {
                    // Fallback path: UIConnectionInfo is filled property by property. SetProperty
                    // silently skips any name the type lacks. ServerType is a fixed GUID.
                    var connectionInfoType = regServerEnum.GetType("Microsoft.SqlServer.Management.Smo.RegSvrEnum.UIConnectionInfo", throwOnError: true)!;
                    var uiConnectionInfo = Activator.CreateInstance(connectionInfoType)
                        ?? throw new InvalidOperationException("Could not create SSDT connection information.");
                    SetProperty(uiConnectionInfo, "ServerType", new Guid("8c91a03d-f9b4-46c0-a305-b5dcc79ff907"));
                    SetProperty(uiConnectionInfo, "ServerName", server);
                    SetProperty(uiConnectionInfo, "ApplicationName", "SQLWire");
                    SetProperty(uiConnectionInfo, "AuthenticationType", 0);
                    SetProperty(uiConnectionInfo, "UserName", string.Empty);
                    SetProperty(uiConnectionInfo, "Password", string.Empty);
                    SetProperty(uiConnectionInfo, "PersistPassword", false);
                    var advancedOptions = connectionInfoType.GetProperty("AdvancedOptions", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConnectionInfo) as System.Collections.Specialized.NameValueCollection
                        ?? throw new InvalidOperationException("SSDT connection advanced options were not available.");
                    // The database is passed twice: in the DATABASE advanced option and inside the
                    // full connection string given as OtherParams.
                    advancedOptions["DATABASE"] = request.database;
                    SetProperty(uiConnectionInfo, "OtherParams", connectionString);
                    connectionInfo = strategyType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { connectionInfoType, typeof(bool) }, null)
                        ?.Invoke(new object[] { uiConnectionInfo, true })
                        ?? throw new MissingMethodException("SSDT DefaultSqlEditorStrategy constructor was not found.");
                }
                var setStrategy = packageType.GetMethod("SetSqlEditorStrategyForDocument", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException("SSDT SqlEditorPackage.SetSqlEditorStrategyForDocument was not found.");
                stage = "attach connection strategy to SQL editor";
                // The strategy must be attached before subscribing, because
                // SubscribeToExecutionCompleted reads QueryExecutor from the auxiliary data stored
                // above.
                setStrategy.Invoke(package, new[] { document, connectionInfo });
                SubscribeToExecutionCompleted();
            }
            catch (Exception exception)
            {
                // Every failure is rethrown with the current stage name and the innermost message.
                throw new InvalidOperationException("SSDT stage '" + stage + "' failed: " + exception.GetBaseException().Message);
            }
        }

        private void SubscribeToExecutionCompleted()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Removing the old handler first keeps repeated starts from stacking subscriptions on
            // an earlier executor.
            UnsubscribeFromExecutionCompleted();
            activeQueryExecutor = activeAuxiliaryDocData is null ? null : GetProperty(activeAuxiliaryDocData, "QueryExecutor");
            if (activeQueryExecutor is null)
                throw new InvalidOperationException("SSDT query executor was not available.");
            executionCompletedEvent = activeQueryExecutor.GetType().GetEvent("ScriptExecutionCompleted",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMemberException(activeQueryExecutor.GetType().FullName, "ScriptExecutionCompleted");
            var handlerType = executionCompletedEvent.EventHandlerType
                ?? throw new InvalidOperationException("SSDT completion event did not expose a handler type.");
            var invokeMethod = handlerType.GetMethod("Invoke") ?? throw new MissingMethodException(handlerType.FullName, "Invoke");
            // The event's delegate type is only known at runtime. An expression tree therefore
            // builds a lambda of that exact type, which boxes the first two arguments to object
            // and forwards them to OnScriptExecutionCompleted. The delegate must have at least two
            // parameters.
            var parameters = invokeMethod.GetParameters().Select(parameter => System.Linq.Expressions.Expression.Parameter(parameter.ParameterType)).ToArray();
            var completedMethod = GetType().GetMethod(nameof(OnScriptExecutionCompleted), BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(GetType().FullName, nameof(OnScriptExecutionCompleted));
            var call = System.Linq.Expressions.Expression.Call(
                System.Linq.Expressions.Expression.Constant(this),
                completedMethod,
                System.Linq.Expressions.Expression.Convert(parameters[0], typeof(object)),
                System.Linq.Expressions.Expression.Convert(parameters[1], typeof(object)));
            executionCompletedHandler = System.Linq.Expressions.Expression.Lambda(handlerType, call, parameters).Compile();
            // GetAddMethod(true) also accepts a non-public add accessor.
            var addHandler = executionCompletedEvent.GetAddMethod(true)
                ?? throw new MissingMethodException(activeQueryExecutor.GetType().FullName, "add_ScriptExecutionCompleted");
            addHandler.Invoke(activeQueryExecutor, new object[] { executionCompletedHandler });
        }

        private void UnsubscribeFromExecutionCompleted()
        {
            if (activeQueryExecutor is not null && executionCompletedEvent is not null && executionCompletedHandler is not null)
            {
                // Removal errors are swallowed, and the fields are cleared either way, so a later
                // subscribe starts clean.
                try { executionCompletedEvent.GetRemoveMethod(true)?.Invoke(activeQueryExecutor, new object[] { executionCompletedHandler }); }
                catch { }
            }
            activeQueryExecutor = null;
            executionCompletedEvent = null;
            executionCompletedHandler = null;
        }

        private void OnScriptExecutionCompleted(object sender, object eventArgs)
        {
            // The session version is read when the event fires, and finalization is started
            // without awaiting it.
            var sessionVersion = Volatile.Read(ref debugSessionVersion);
            _ = FinalizeCompletedStateAsync("SQL execution completed", sessionVersion);
        }

        private void StartFindSourceDialogGuard()
        {
            // The previous loop's token is cancelled before its source is replaced, so at most one
            // loop is driven by the current source.
            sourceDialogGuardCancellation?.Cancel();
            sourceDialogGuardCancellation?.Dispose();
            sourceDialogGuardCancellation = new CancellationTokenSource();
            var cancellationToken = sourceDialogGuardCancellation.Token;
            Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Every 100 ms, all top-level windows are scanned. A window qualifies when its
                    // title starts with "Find Source:" and ends with ".sql", compared
                    // case-insensitively.
                    EnumWindows((window, _) =>
                    {
                        var titleLength = GetWindowTextLength(window);
                        if (titleLength <= 0) return true;
                        // The buffer gets one extra slot because GetWindowText's count includes
                        // the terminating null.
                        var title = new StringBuilder(titleLength + 1);
                        GetWindowText(window, title, title.Capacity);
                        var text = title.ToString();
                        if (!text.StartsWith("Find Source:", StringComparison.OrdinalIgnoreCase)
                            || !text.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) return true;

                        var clickedCancel = false;
                        EnumChildWindows(window, (childWindow, __) =>
                        {
                            var textLength = GetWindowTextLength(childWindow);
                            if (textLength <= 0) return true;
                            var childText = new StringBuilder(textLength + 1);
                            GetWindowText(childWindow, childText, childText.Capacity);
                            // Accelerator ampersands are removed before comparing, so "&Cancel"
                            // matches "Cancel". The first matching child is clicked, and returning
                            // false ends the child scan.
                            if (!childText.ToString().Replace("&", string.Empty).Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return true;
                            clickedCancel = PostMessage(childWindow, ButtonMessageClick, IntPtr.Zero, IntPtr.Zero);
                            return false;
                        }, IntPtr.Zero);
                        // When no Cancel button was clicked, the dialog receives a WM_COMMAND
                        // carrying IDCANCEL instead.
                        if (!clickedCancel)
                            PostMessage(window, WindowMessageCommand, new IntPtr(DialogResultCancel), IntPtr.Zero);
                        return true;
                    }, IntPtr.Zero);
                    // Cancellation interrupts the delay, and the loop exits through the caught
                    // TaskCanceledException.
                    try { await Task.Delay(100, cancellationToken).ConfigureAwait(false); }
                    catch (TaskCanceledException) { break; }
                }
            }, cancellationToken);
        }

        private void StopFindSourceDialogGuardAfterDelay()
        {
            // The current source is captured now, so the delayed cancel targets this session's
            // loop rather than a source created by a later start.
            var cancellation = sourceDialogGuardCancellation;
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                cancellation?.Cancel();
            });
        }

        /// <summary>
        /// This polls every 100 ms for up to 30 s. Each pass first checks for a state published by
        /// the completion handler, then checks the debugger mode. Break mode returns a paused
        /// snapshot. Design mode, or run mode with an idle executor, finalizes. Run mode with an
        /// unknown executing state keeps waiting.
        /// </summary>
        private async Task<BrowserDebugState> WaitForBreakOrEndAsync(string timeoutMessage, TimeSpan? returnRunningAfter = null)
        {
            var started = DateTime.UtcNow;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100).ConfigureAwait(false);
                var finalState = Volatile.Read(ref completedState);
                if (finalState != null)
                    return finalState;

                await joinableTaskFactory.SwitchToMainThreadAsync();
                var mode = dte.Debugger.CurrentMode;
                if (mode == dbgDebugMode.dbgBreakMode)
                    return CaptureState();
                if (mode == dbgDebugMode.dbgDesignMode || (mode == dbgDebugMode.dbgRunMode && IsActiveSqlExecutionRunning() == false))
                    return await FinalizeCompletedStateAsync("SQL execution completed", Volatile.Read(ref debugSessionVersion));

                // With StartAsync's 5 s value, a pass at about 5.1 s while still running returns a
                // "running" state with this message. With a null value, only the 30 s deadline
                // ends the wait.
                if (returnRunningAfter is not null && DateTime.UtcNow - started >= returnRunningAfter.Value)
                    return CaptureState("debugger started; waiting for the first-line breakpoint");
            }
            throw new TimeoutException(timeoutMessage);
        }

        private async Task<BrowserDebugState> FinalizeCompletedStateAsync(string message, int sessionVersion)
        {
            // This fallback carries the cached results, and it is returned as-is if the session
            // changes before any capture.
            var state = new BrowserDebugState { status = "stopped", document = activeScriptPath, message = message, resultSets = lastCapturedResultSets };
            var previousResultSetCount = -1;
            var previousRowCount = -1;
            var stableCaptures = 0;
            // Results are recaptured every 100 ms until five consecutive matches with the previous
            // capture, so six identical non-empty captures in a row. For example, (1 set, 10 rows)
            // seen at attempts 0–5 breaks at attempt 5. Zero result sets never count as stable, so
            // an empty outcome runs all 30 attempts.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                var finalState = Volatile.Read(ref completedState);
                if (finalState is not null)
                    return finalState;
                if (sessionVersion != Volatile.Read(ref debugSessionVersion))
                    return state;

                await Task.Delay(100).ConfigureAwait(false);
                await joinableTaskFactory.SwitchToMainThreadAsync();
                state = CaptureState(message);
                // CaptureState may report running or paused while SSDT winds down, so the status
                // is forced to stopped.
                state.status = "stopped";
                var resultSetCount = state.resultSets.Length;
                var totalRows = state.resultSets.Sum(resultSet => resultSet.rows.Length);
                if (resultSetCount > 0 && resultSetCount == previousResultSetCount && totalRows == previousRowCount)
                {
                    stableCaptures++;
                    if (stableCaptures >= 5) break;
                }
                else stableCaptures = 0;
                previousResultSetCount = resultSetCount;
                previousRowCount = totalRows;
            }

            if (sessionVersion == Volatile.Read(ref debugSessionVersion))
            {
                // The final state is published before cleanup, so concurrent pollers stop waiting.
                // Because readers may hold this same object, the cleanup message appended below is
                // visible to them.
                Volatile.Write(ref completedState, state);
                var cleanupError = await CloseTemporaryScriptDocumentAsync(sessionVersion).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(cleanupError)) state.message = message + "; temporary SQL tab cleanup failed: " + cleanupError;
            }
            // The guard keeps running for 10 s after finalizing, so late Find Source dialogs are
            // still dismissed.
            StopFindSourceDialogGuardAfterDelay();
            return state;
        }

        private async Task<string> CloseTemporaryScriptDocumentAsync(int sessionVersion)
        {
            // This does nothing for a stale session, or for a path that does not look like one of
            // this controller's temporary scripts.
            if (sessionVersion != Volatile.Read(ref debugSessionVersion))
                return null;

            var scriptPath = activeScriptPath;
            if (!IsOwnedTemporaryScript(scriptPath))
                return null;

            Exception lastError = null;
            // Up to 10 attempts run 100 ms apart. Each attempt unsubscribes, drops the auxiliary
            // data, closes the tab without saving and checks that it is gone.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                if (sessionVersion != Volatile.Read(ref debugSessionVersion))
                    return null;

                await joinableTaskFactory.SwitchToMainThreadAsync();
                try
                {
                    UnsubscribeFromExecutionCompleted();
                    // After this, CaptureResultSets returns empty and IsActiveSqlExecutionRunning
                    // returns null, so later snapshots fall back to lastCapturedResultSets.
                    activeAuxiliaryDocData = null;
                    FindOpenDocument(scriptPath)?.Close(vsSaveChanges.vsSaveChangesNo);
                    if (FindOpenDocument(scriptPath) is null)
                    {
                        activeScriptPath = null;
                        // File deletion errors are ignored; the tab closing is what counts as
                        // success.
                        try { File.Delete(scriptPath); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        return null;
                    }
                }
                catch (Exception exception) when (exception is COMException || exception is InvalidOperationException)
                {
                    lastError = exception.GetBaseException();
                }

                await Task.Delay(100).ConfigureAwait(false);
            }

            // Returns null on success or staleness; otherwise it returns the last COM or
            // invalid-operation message, or a fixed text when none was caught.
            return lastError?.Message ?? "Visual Studio kept the temporary document open.";
        }

        private Document FindOpenDocument(string fullPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Paths match case-insensitively. A document whose FullName throws a COMException is
            // skipped instead of ending the search.
            foreach (Document document in dte.Documents)
            {
                try
                {
                    if (string.Equals(document.FullName, fullPath, StringComparison.OrdinalIgnoreCase))
                        return document;
                }
                catch (COMException)
                {
                }
            }

            return null;
        }

        private static bool IsOwnedTemporaryScript(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var fullPath = Path.GetFullPath(path);
            var tempPath = Path.GetFullPath(Path.GetTempPath());
            // All three checks must pass: the full path under the temp directory, the file-name
            // prefix and the .sql extension. Null or whitespace paths are rejected first.
            return fullPath.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(fullPath).StartsWith("SqlDebuggerPoc-", StringComparison.OrdinalIgnoreCase)
                && fullPath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase);
        }

        private BrowserDebugState CaptureState(string message = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var mode = dte.Debugger.CurrentMode;
            var sqlExecutionRunning = IsActiveSqlExecutionRunning();
            // In break mode the status is "paused". Design mode, or run mode with an idle
            // executor, gives "stopped". Everything else, including run mode with an unknown
            // executing state, gives "running".
            var isStopped = mode == dbgDebugMode.dbgDesignMode || (mode == dbgDebugMode.dbgRunMode && sqlExecutionRunning == false);
            var state = new BrowserDebugState
            {
                status = mode == dbgDebugMode.dbgBreakMode ? "paused" : isStopped ? "stopped" : "running",
                document = dte.ActiveDocument?.FullName ?? activeScriptPath,
                message = message
            };

            // Outside break mode, only result sets are collected; line, source, function and
            // locals stay unset.
            if (mode != dbgDebugMode.dbgBreakMode)
            {
                try
                {
                    var capturedResultSets = CaptureResultSets();
                    // A non-empty capture replaces the cache, while an empty one falls back to it.
                    // A non-transient failure also falls back, and it adds a message.
                    if (capturedResultSets.Length > 0)
                        lastCapturedResultSets = capturedResultSets;
                    state.resultSets = capturedResultSets.Length > 0 ? capturedResultSets : lastCapturedResultSets;
                }
                catch (Exception exception)
                {
                    state.resultSets = lastCapturedResultSets;
                    if (!IsTransientResultCaptureFailure(exception))
                        state.message = "SSDT results were not available: " + exception.GetBaseException().Message;
                }
                return state;
            }

            try
            {
                var document = dte.ActiveDocument;
                // The line is taken from the caret's active point in the active document after the
                // break.
                if (document?.Selection is TextSelection selection) state.line = selection.ActivePoint.Line;
                if (document?.Object("TextDocument") is TextDocument textDocument)
                {
                    var editPoint = textDocument.StartPoint.CreateEditPoint();
                    state.source = editPoint.GetText(textDocument.EndPoint);
                }
                var frame = dte.Debugger.CurrentStackFrame;
                if (frame is not null)
                {
                    state.function = frame.FunctionName;
                    var variables = new System.Collections.Generic.List<BrowserDebugVariable>();
                    // Each local's name, value and type come as strings from the current stack
                    // frame.
                    foreach (Expression local in frame.Locals)
                        variables.Add(new BrowserDebugVariable { name = local.Name, value = local.Value, type = local.Type });
                    state.locals = variables.ToArray();
                }
            }
            catch (COMException exception) { state.message = "Paused, but automation state was not available: " + exception.Message; }

            try
            {
                var capturedResultSets = CaptureResultSets();
                if (capturedResultSets.Length > 0)
                    lastCapturedResultSets = capturedResultSets;
                state.resultSets = capturedResultSets.Length > 0 ? capturedResultSets : lastCapturedResultSets;
            }
            catch (Exception exception)
            {
                state.resultSets = lastCapturedResultSets;
                if (!IsTransientResultCaptureFailure(exception))
                {
                    var error = "SSDT results were not available: " + exception.GetBaseException().Message;
                    // The results error is appended to any automation error already in the message
                    // instead of replacing it.
                    state.message = string.IsNullOrEmpty(state.message) ? error : state.message + " " + error;
                }
            }
            return state;
        }

        private static bool IsTransientResultCaptureFailure(Exception exception)
        {
            var baseException = exception.GetBaseException();
            // Index and range errors from the grid count as transient; callers return the cached
            // sets without adding a message for them.
            return baseException is ArgumentOutOfRangeException || baseException is IndexOutOfRangeException;
        }

        private BrowserDebugResultSet[] CaptureResultSets()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (activeAuxiliaryDocData is null)
                return Array.Empty<BrowserDebugResultSet>();

            // This walks QueryExecutor, ResultsHandler, _resControl, _gridResultsPage and
            // GridContainers by reflection. Any missing link yields an empty array rather than an
            // error.
            var executor = GetProperty(activeAuxiliaryDocData, "QueryExecutor");
            var resultsHandler = executor is null ? null : GetProperty(executor, "ResultsHandler");
            var resultsControl = resultsHandler is null ? null : FindField(resultsHandler.GetType(), "_resControl")?.GetValue(resultsHandler);
            var gridPage = resultsControl is null ? null : FindField(resultsControl.GetType(), "_gridResultsPage")?.GetValue(resultsControl);
            if (!(gridPage is not null && GetProperty(gridPage, "GridContainers") is IEnumerable containers))
                return Array.Empty<BrowserDebugResultSet>();

            var resultSets = new System.Collections.Generic.List<BrowserDebugResultSet>();
            foreach (var container in containers)
            {
                if (container is null) continue;
                var resultSet = GetProperty(container, "QEResultSet");
                if (resultSet is null) continue;
                var storedAllData = GetProperty(resultSet, "StoredAllData");
                // Result sets whose data is not fully stored are skipped.
                if (storedAllData is not bool allStored || !allStored) continue;

                var columns = (GetProperty(resultSet, "ColumnNames") as IEnumerable)?
                    .Cast<object>().Select(value => Convert.ToString(value) ?? string.Empty).ToArray() ?? Array.Empty<string>();
                // Convert.ToInt32 turns a null value into 0, so a missing NumberOfDataColumns
                // yields rows with no cells. The column names are trimmed to the data-column
                // count.
                var dataColumns = Convert.ToInt32(GetProperty(resultSet, "NumberOfDataColumns"), CultureInfo.InvariantCulture);
                if (columns.Length > dataColumns) columns = columns.Take(dataColumns).ToArray();
                var totalRows = Convert.ToInt64(GetProperty(resultSet, "TotalNumberOfRows"), CultureInfo.InvariantCulture);
                // The cast is safe because the value is capped by an int. For example, 1000 total
                // rows with a cap of 200 give 200 rows and truncated = true, while 50 rows give 50
                // and false.
                var rowLimit = (int)Math.Min(totalRows, activeMaximumRowsPerResult);
                var getCellData = resultSet.GetType().GetMethod("GetCellData", BindingFlags.Instance | BindingFlags.Public)
                    ?? throw new MissingMethodException(resultSet.GetType().FullName, "GetCellData");
                var rows = new object[rowLimit][];
                for (var row = 0; row < rowLimit; row++)
                {
                    rows[row] = new object[dataColumns];
                    for (var column = 0; column < dataColumns; column++)
                    {
                        var value = getCellData.Invoke(resultSet, new object[] { (long)row, column });
                        // DBNull cell values become null.
                        rows[row][column] = value == DBNull.Value ? null : value;
                    }
                }
                resultSets.Add(new BrowserDebugResultSet { columns = columns, rows = rows, truncated = totalRows > rowLimit });
            }
            return resultSets.ToArray();
        }

        private bool? IsActiveSqlExecutionRunning()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Returns null when there is no auxiliary data, no executor, or no bool IsExecuting
            // property. Callers treat null as unknown, not as idle.
            if (activeAuxiliaryDocData is null)
                return null;

            var queryExecutor = activeAuxiliaryDocData.GetType()
                .GetProperty("QueryExecutor", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?
                .GetValue(activeAuxiliaryDocData);
            if (queryExecutor is null)
                return null;

            return queryExecutor.GetType()
                .GetProperty("IsExecuting", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?
                .GetValue(queryExecutor) as bool?;
        }

        private static Assembly LoadAssembly(string simpleName, string path)
        {
            // The file's identity is read without loading it. An already loaded assembly with the
            // same simple name and version is reused; otherwise the file is loaded from its path.
            var requiredIdentity = AssemblyName.GetAssemblyName(path);
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly =>
                {
                    var loadedIdentity = assembly.GetName();
                    return loadedIdentity.Name == simpleName && loadedIdentity.Version == requiredIdentity.Version;
                })
                ?? Assembly.LoadFrom(path);
        }
        /// <summary>
        /// SetProperty sees public properties only and does nothing if the name is missing.
        /// GetProperty includes non-public properties and returns null if the name is missing.
        /// </summary>
        private static void SetProperty(object target, string name, object value) => target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.SetValue(target, value);
        private static object GetProperty(object target, string name) => target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target);
        private static FieldInfo FindField(Type type, string name)
        {
            // Base types are walked because GetField does not return private fields declared on
            // base classes.
            for (var current = type; current is not null; current = current.BaseType)
            {
                var field = current.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field is not null) return field;
            }
            return null;
        }
        private void SuppressBrokenSsdtResultsSplitterTransition()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The current document frame is read from selection monitoring, so the script window
            // must be active at this point.
            ErrorHandler.ThrowOnFailure(monitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out var frameObject));
            var frame = frameObject as IVsWindowFrame
                ?? throw new InvalidOperationException("The active SQL document frame was not available.");
            ErrorHandler.ThrowOnFailure(frame.GetProperty(FrameEditorPropertyId, out var frameEditor));
            ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view));
            var candidates = new[] { frameEditor, view }.Where(candidate => candidate is not null).ToArray();
            // Each candidate either exposes TabbedEditorUI itself or holds a TabbedEditorPane that
            // does. The first candidate with TabbedEditorUI wins.
            var editorPane = candidates
                .Select(candidate => candidate.GetType().GetProperty("TabbedEditorUI", InstanceNonPublic | BindingFlags.Public) is not null
                    ? candidate
                    : candidate.GetType().GetProperty("TabbedEditorPane", InstanceNonPublic | BindingFlags.Public)?.GetValue(candidate))
                .FirstOrDefault(candidate => candidate?.GetType().GetProperty("TabbedEditorUI", InstanceNonPublic | BindingFlags.Public) is not null);
            if (editorPane is null)
            {
                // The candidate type names go into the message to show what the frame actually
                // exposed.
                var candidateTypes = string.Join(", ", candidates.Select(candidate => candidate.GetType().FullName));
                throw new InvalidOperationException("The SSDT tabbed editor UI was not available on frame objects: " + candidateTypes + ".");
            }
            var ui = editorPane.GetType().GetProperty("TabbedEditorUI", InstanceNonPublic | BindingFlags.Public)!.GetValue(editorPane)
                ?? throw new InvalidOperationException("The SSDT tabbed editor UI returned null.");
            // From the tabbed editor UI, the chain runs through SplitViewContainer and SplitterBar
            // to the private _showSplitter field, which is set to true. Any missing link throws,
            // and StartAsync wraps the error as a startup failure.
            var splitContainer = ui.GetType().GetProperty("SplitViewContainer", InstanceNonPublic | BindingFlags.Public)?.GetValue(ui)
                ?? throw new InvalidOperationException("The SSDT split view container was not available.");
            var splitterBar = splitContainer.GetType().GetProperty("SplitterBar", InstanceNonPublic | BindingFlags.Public)?.GetValue(splitContainer)
                ?? throw new InvalidOperationException("The SSDT splitter bar was not available.");
            var showSplitterField = splitterBar.GetType().GetField("_showSplitter", InstanceNonPublic)
                ?? throw new InvalidOperationException("The SSDT splitter visibility field was not available.");
            showSplitterField.SetValue(splitterBar, true);
        }

        private static string NormalizeDebugServerName(string server)
        {
            // The server must be non-null. "localhost", "." and "(local)" become "tcp:" plus the
            // machine name.
            if (server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || server.Equals(".", StringComparison.OrdinalIgnoreCase)
                || server.Equals("(local)", StringComparison.OrdinalIgnoreCase))
                return "tcp:" + Environment.MachineName;

            // A named local instance keeps its suffix: "localhost\SQLEXPRESS" becomes "tcp:" plus
            // the machine name plus "\SQLEXPRESS". All other names pass through unchanged.
            if (server.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase))
                return "tcp:" + Environment.MachineName + server.Substring("localhost".Length);

            return server;
        }
    }
}
