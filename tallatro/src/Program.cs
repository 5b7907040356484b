using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using tallatro.Infrastructure.SingleInstance;

namespace tallatro;

/// <summary>
/// Entry point (DISABLE_XAML_GENERATED_MAIN): the single-instance check runs before the XAML app
/// starts, so a second start only brings the running window forward.
/// </summary>
internal static class Program
{
    /// <summary>Set for the first instance; App starts listening on it in OnLaunched.</summary>
    public static NamedPipeSingleInstance? SingleInstance { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        using var single = new NamedPipeSingleInstance(new AppProfile());
        if (!single.IsFirstInstance)
        {
            single.TrySendCommand("show-window");
            return;
        }

        SingleInstance = single;
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
