using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using tallatro.Infrastructure.Logging;
using tallatro.Services;
using tallatro.Views;
using Windows.Graphics;

namespace tallatro;

/// <summary>
/// Main window: navigation to the sections and the legal texts, all in one frame; restores and
/// saves its size; refreshes the current page when the user comes back to the window.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly Dictionary<string, Type> Sections = new()
    {
        ["Dashboard"] = typeof(DashboardPage),
        ["Devices"] = typeof(DevicesPage),
        ["Reads"] = typeof(ReadsPage),
        ["Settings"] = typeof(ConfigPage),
        ["Support"] = typeof(SupportPage),
    };

    private readonly WindowSettingsService _settingsService = new();
    private bool _wasDeactivated;

    /// <summary>Hides Window.Current, which is always null in desktop WinUI.</summary>
    public static new MainWindow? Current { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        Current = this;
        Title = new AppProfile().AppName;
        Activated += MainWindow_Activated;
        Closed += MainWindow_Closed;
        NavigateToSection("Dashboard");
    }

    /// <summary>
    /// Navigates the content frame synchronously, so a caller can push a page on top right after.
    /// </summary>
    public void NavigateToSection(string tag)
    {
        if (Sections.TryGetValue(tag, out var page) && ContentFrame.CurrentSourcePageType != page)
            ContentFrame.Navigate(page);
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is not string tag)
            return;
        if (Sections.ContainsKey(tag))
            NavigateToSection(tag);
        else
            ContentFrame.Navigate(typeof(LegalTextPage), tag);
    }

    // Keeps the menu selection in step with pages reached from inside pages or through Back.
    private void ContentFrame_Navigated(object sender, NavigationEventArgs e)
    {
        var tag = Sections.FirstOrDefault(s => s.Value == e.SourcePageType).Key
            ?? (e.SourcePageType == typeof(LegalTextPage) ? e.Parameter as string : null);
        if (tag is null)
            return;
        NavView.SelectedItem = NavView.MenuItems.Concat(NavView.FooterMenuItems)
            .OfType<NavigationViewItem>()
            .FirstOrDefault(i => i.Tag as string == tag);
    }

    /// <summary>Applies the saved size and position; never throws, the window opens anyway.</summary>
    public async Task InitializeWindowSizeAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            AppWindow.Resize(new SizeInt32(settings.Width, settings.Height));
            if (settings.X is int x && settings.Y is int y)
                AppWindow.Move(new PointInt32(x, y));
        }
        catch (Exception ex)
        {
            AppLogger.Write(ex);
        }
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            _wasDeactivated = true;
            return;
        }
        // The first activation needs none: the page loads its data itself.
        if (!_wasDeactivated)
            return;
        _wasDeactivated = false;
        if (ContentFrame.Content is IRefreshOnWindowActivated page)
        {
            try
            {
                await page.RefreshAfterWindowActivatedAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Write(ex);
            }
        }
    }

    /// <summary>
    /// Saves synchronously, because the process ends right after the last window closes (also
    /// when the manual-update helper waits for it). The file is read again first, so a device the
    /// test page remembered is kept.
    /// </summary>
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        var presenter = AppWindow.Presenter as OverlappedPresenter;
        var state = presenter?.State ?? OverlappedPresenterState.Restored;
        var size = AppWindow.Size;
        var position = AppWindow.Position;
        try
        {
            Task.Run(async () =>
            {
                var settings = await _settingsService.LoadAsync();
                // A maximized or minimized window's bounds are not its normal size and position.
                if (state == OverlappedPresenterState.Restored)
                {
                    settings.Width = size.Width;
                    settings.Height = size.Height;
                    settings.X = position.X;
                    settings.Y = position.Y;
                }
                await _settingsService.SaveAsync(settings);
            }).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            AppLogger.Write(ex);
        }
    }
}
