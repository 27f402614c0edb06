using System.Threading.Tasks;

namespace SqlDebugger.Poc.Extension
{
    /// <summary>
    /// What the workbench's /debug endpoints drive; Visual Studio's debugger stands behind it.
    /// </summary>
    internal interface IBrowserDebugController
    {
        Task<BrowserDebugState> StartAsync(BrowserExecuteRequest request);
        Task<BrowserDebugState> GetStateAsync();
        Task<BrowserDebugState> StepOverAsync();
        Task<BrowserDebugState> StepIntoAsync();
        Task<BrowserDebugState> StopAsync();
    }
}
