// Stand-in for Visual Studio, the host program that loads the extension (not rebuilt): it does
// Visual Studio's part and no more. It constructs the real SqlDebuggerPackage with the real Shell
// assemblies, initialises it the way Visual Studio does while pumping a main thread, answers the
// services the package asks for with small stand-ins, and runs the Tools menu commands typed on
// standard input through the package's own menu command service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using SqlDebugger.Poc.Extension;
using IComAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object?>>;
using Task = System.Threading.Tasks.Task;

namespace VisualStudioStandIn
{
    internal static class Program
    {
        private static readonly Guid CommandSet = new Guid("728d54c0-5ae7-4771-952a-06e34ea1e307");
        private static readonly Dictionary<string, (int id, string text)> Commands = new Dictionary<string, (int, string)>
        {
            ["pairing-link"] = (0x0100, "Copy Workbench Pairing Link"),
            ["install-ssl"] = (0x0101, "Install Certificate for SSL"),
            ["use-ssl"] = (0x0102, "Use SSL for Workbench"),
            ["run-query"] = (0x0103, "Run Configured Query"),
        };

        [STAThread]
        private static int Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) => new AssemblyName(e.Name).Name == "PresentationFramework" ? PresentationFramework.Value : null;
            var mainThread = new MainThread();
            SynchronizationContext.SetSynchronizationContext(mainThread);
            var host = new Host(mainThread);
            ServiceProvider.CreateFromSetSite(host);
            var package = new SqlDebuggerPackage();
            IVsTask? initialization = null;
            ThreadPool.QueueUserWorkItem(_ => initialization = ((IAsyncLoadablePackageInitialize)package).Initialize(host, null, null));
            mainThread.RunUntil(() => initialization?.IsCompleted == true);
            if (initialization!.IsFaulted)
            {
                try { initialization.GetResult(); }
                catch (Exception ex) { Console.WriteLine("The package failed to load: " + ex.GetBaseException().Message); }
                return 1;
            }
            ((IVsPackage)package).SetSite(host);

            var commandService = (OleMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
            var registered = Commands.Where(command => commandService.FindCommand(new CommandID(CommandSet, command.Value.id)) != null).ToArray();
            Console.WriteLine("Loaded. Tools commands: " + string.Join(", ", registered.Select(command => command.Value.text)));
            Console.WriteLine("Type " + string.Join(", ", Commands.Keys) + " or quit.");
            PrintSslCheck(commandService);

            bool quit = false;
            var input = new System.Threading.Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var name = line.Trim();
                    if (name.Length == 0) continue;
                    mainThread.Post(_ => RunCommand(commandService, name), null);
                }
                mainThread.Post(_ => quit = true, null);
            }) { IsBackground = true };
            input.Start();
            mainThread.RunUntil(() => quit);
            ((IVsPackage)package).Close();
            Console.WriteLine("Closed.");
            return 0;
        }

        private static void RunCommand(OleMenuCommandService commandService, string name)
        {
            if (!Commands.TryGetValue(name, out var command))
            {
                Console.WriteLine("Unknown command: " + name + ". Type " + string.Join(", ", Commands.Keys) + " or quit.");
                return;
            }
            Console.WriteLine("Tools > " + command.text);
            commandService.FindCommand(new CommandID(CommandSet, command.id)).Invoke();
            // Other programs can't read this process's clipboard while no window loop runs, so the
            // host shows what the pairing command put there. It reads only its own clipboard: a
            // clipboard that another such host owns would never answer.
            if (command.id == 0x0100)
                Console.WriteLine("[clipboard] " + ReadClipboard());
            PrintSslCheck(commandService);
        }

        private static string ReadClipboard()
        {
            try { return System.Windows.Forms.Clipboard.GetText(); }
            catch (Exception ex) { return "(clipboard unavailable: " + ex.GetBaseException().Message + ")"; }
        }

        private static void PrintSslCheck(OleMenuCommandService commandService)
        {
            // Reading OleStatus raises BeforeQueryStatus, as opening the Tools menu does.
            if (commandService.FindCommand(new CommandID(CommandSet, 0x0102)) is OleMenuCommand ssl && ssl.OleStatus >= 0)
                Console.WriteLine("Use SSL for Workbench: " + (ssl.Checked ? "checked" : "not checked"));
        }

        /// <summary>
        /// The Shell touches WPF's Application.Current, which Mono lacks: an assembly of that name
        /// whose Application.Current is null tells it that no WPF application runs.
        /// </summary>
        private static readonly Lazy<Assembly> PresentationFramework = new Lazy<Assembly>(() =>
        {
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            var type = assembly.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Application",
                TypeAttributes.Public | TypeAttributes.Class, typeof(System.Windows.Threading.DispatcherObject));
            type.DefineDefaultConstructor(MethodAttributes.Public);
            var getter = type.DefineMethod("get_Current", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName | MethodAttributes.HideBySig, type, Type.EmptyTypes);
            var il = getter.GetILGenerator();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ret);
            type.DefineProperty("Current", PropertyAttributes.None, type, null).SetGetMethod(getter);
            type.CreateType();
            return assembly;
        });
    }

    /// <summary>
    /// Visual Studio's UI thread: a queue that the main thread works through.
    /// </summary>
    internal sealed class MainThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback callback, object? state)> queue = new BlockingCollection<(SendOrPostCallback, object?)>();
        public readonly System.Threading.Thread Thread = System.Threading.Thread.CurrentThread;

        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (System.Threading.Thread.CurrentThread == Thread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void RunUntil(Func<bool> finished)
        {
            while (!finished())
            {
                if (!queue.TryTake(out var work, 50)) continue;
                try { work.callback(work.state); }
                catch (Exception ex) { Console.WriteLine("Unhandled error on the main thread: " + ex.GetBaseException().Message); }
            }
        }
    }

    /// <summary>
    /// The service provider Visual Studio hands to a package, with the services this package asks for.
    /// </summary>
    internal sealed class Host : IOleServiceProvider, Microsoft.VisualStudio.Shell.IAsyncServiceProvider, IComAsyncServiceProvider
    {
        private static readonly Type JoinableTaskType = typeof(AsyncPackage).Assembly.GetType("Microsoft.VisualStudio.Shell.IVsTaskJoinableTask")
            ?? Type.GetType("Microsoft.VisualStudio.Shell.IVsTaskJoinableTask, Microsoft.VisualStudio.Shell.Framework", true)!;
        private static readonly Type TaskEventsType = JoinableTaskType.Assembly.GetType("Microsoft.VisualStudio.Shell.IVsTaskEvents", true)!;
        private readonly Dictionary<Guid, object> services = new Dictionary<Guid, object>();

        public Host(MainThread mainThread)
        {
            var joinableTaskContext = new JoinableTaskContext(mainThread.Thread, mainThread);
            var mainScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            services[typeof(SVsTaskSchedulerService).GUID] = StandIn.Create<IVsTaskSchedulerService>(new Members
            {
                ["GetAsyncTaskContext"] = _ => joinableTaskContext,
                // Contexts 0 and 5 are background threads, 4 the caller's own; the rest run on the main thread.
                ["GetTaskScheduler"] = args => (uint)args[0] == 0 || (uint)args[0] == 5 ? TaskScheduler.Default
                    : (uint)args[0] == 4 && SynchronizationContext.Current == null ? TaskScheduler.Default : mainScheduler,
                ["CreateTaskCompletionSource"] = _ => CompletionSource(),
                ["CreateTaskCompletionSourceEx"] = _ => CompletionSource(),
            }, typeof(IVsTaskSchedulerService2));
            services[typeof(SVsActivityLog).GUID] = StandIn.Create<IVsActivityLog>(new Members());
            services[typeof(SVsUIShell).GUID] = StandIn.Create<IVsUIShell>(new Members
            {
                ["ShowMessageBox"] = args =>
                {
                    // Visual Studio shows a modal box and returns the button the user picks. This
                    // stub only prints the title and text, and always answers OK.
                    Console.WriteLine("[message box] " + args[2] + ": " + ((string)args[3]).Replace("\r\n", "\n"));
                    args[10] = 1; // IDOK
                    return 0;
                },
            });
            var pane = StandIn.Create<IVsOutputWindowPane>(new Members
            {
                ["OutputString"] = args => { Console.Write("[output] " + ((string)args[0]).Replace("\r\n", "\n")); return 0; },
            });
            // GetPane hands out one shared pane, printed to the console, for any pane GUID. Visual
            // Studio gives each pane its own output window pane.
            services[typeof(SVsOutputWindow).GUID] = StandIn.Create<IVsOutputWindow>(new Members
            {
                ["GetPane"] = args => { args[1] = pane; return 0; },
            });
            services[typeof(SVsShellMonitorSelection).GUID] = StandIn.Create<IVsMonitorSelection>(new Members());
            services[typeof(SVsRunningDocumentTable).GUID] = StandIn.Create<IVsRunningDocumentTable>(new Members
            {
                // The opened file is handed on as a document; what Visual Studio's SQL editor adds
                // to it is not rebuilt.
                ["FindAndLockDocument"] = args => { args[4] = Marshal.GetIUnknownForObject(new object()); args[5] = 1u; return 0; },
            });
            // CurrentMode is always design mode here. Visual Studio's debugger reports break or
            // run mode while a debug session is active.
            var debugger = StandIn.Create<Debugger>(new Members { ["get_CurrentMode"] = _ => dbgDebugMode.dbgDesignMode });
            var window = StandIn.Create<Window>(new Members());
            // Enumerates no documents. Visual Studio's Documents collection lists the documents
            // that are open.
            var documents = StandIn.Create<Documents>(new Members { ["GetEnumerator"] = _ => Array.Empty<Document>().GetEnumerator() });
            // Prints the path and returns the same empty window for every file, opening no editor.
            // Visual Studio opens the file in an editor window.
            var itemOperations = StandIn.Create<ItemOperations>(new Members
            {
                ["OpenFile"] = args => { Console.WriteLine("[editor] opened " + args[0]); return window; },
            });
            services[typeof(SDTE).GUID] = StandIn.Create<DTE2>(new Members
            {
                ["get_Debugger"] = _ => debugger,
                ["get_ItemOperations"] = _ => itemOperations,
                ["get_Documents"] = _ => documents,
                ["get_FullName"] = _ => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devenv.exe"),
                ["ExecuteCommand"] = args => { Console.WriteLine("[command] " + args[0]); return null; },
            });
        }

        private static IVsTaskCompletionSource CompletionSource()
        {
            var source = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = CreateTask(source.Task);
            return StandIn.Create<IVsTaskCompletionSource>(new Members
            {
                ["get_Task"] = _ => task,
                ["SetResult"] = args => { source.TrySetResult(args[0]); return null; },
                ["SetCanceled"] = _ => { source.TrySetCanceled(); return null; },
                ["SetFaulted"] = args => { source.TrySetException(Marshal.GetExceptionForHR((int)args[0]) ?? new Exception("HRESULT " + args[0])); return null; },
            });
        }

        private static IVsTask CreateTask(Task<object?> task) => StandIn.Create<IVsTask>(new Members
        {
            ["get_IsCompleted"] = _ => task.IsCompleted,
            ["get_IsFaulted"] = _ => task.IsFaulted,
            ["get_IsCanceled"] = _ => task.IsCanceled,
            ["GetResult"] = _ => task.GetAwaiter().GetResult(),
            ["Wait"] = _ => { ((IAsyncResult)task).AsyncWaitHandle.WaitOne(); return null; },
            ["WaitEx"] = args => ((IAsyncResult)task).AsyncWaitHandle.WaitOne((int)args[0]),
        }, JoinableTaskType, TaskEventsType);

        private object? Find(Guid service) => services.TryGetValue(service, out var value) ? value : null;

        public Task<object?> GetServiceAsync(Type serviceType) => Task.FromResult(Find(serviceType.GUID));

        public IVsTask QueryServiceAsync(ref Guid guidService) => CreateTask(Task.FromResult(Find(guidService)));

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            var service = Find(guidService);
            ppvObject = service == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(service);
            return service == null ? unchecked((int)0x80004002) : 0;
        }
    }
}
