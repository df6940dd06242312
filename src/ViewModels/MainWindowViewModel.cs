/*
 * Supplies the main window with a version label and the sidebar navigation list. Each page entry
 * holds a lambda that builds its page with a new view model, and Header entries split the list
 * into labelled sections.
 */
using BelvaDor.Services;
using BelvaDor.Views;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using System.Collections.Generic;

namespace BelvaDor.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    public string AppVersionText { get; } = "v" + (typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0");

    // ── Sidebar registry ─────────────────────────────────────────────
    public IReadOnlyList<NavItem> NavItems { get; } =
    [
        new NavItem("Home", IconKind.Home, () => new HomePage { DataContext = new HomePageViewModel() }),
        NavItem.Header(OnboardingText.For("REMOTE", "远程控制")),
        new NavItem(OnboardingText.Devices,  IconKind.Monitor, () => new DevicesPage { DataContext = new DevicesPageViewModel() }) { Tag = "devices" },
        new NavItem(OnboardingText.ThisPc,   IconKind.Server,  () => new HostPage    { DataContext = new HostPageViewModel() }),
        new NavItem(OnboardingText.For("Support", "远程协助"),     IconKind.Connector,   () => new SupportPage { DataContext = new SupportPageViewModel() }),

        NavItem.Header(OnboardingText.For("SYSTEM", "系统")),
        new NavItem(OnboardingText.For("Settings", "设置"), IconKind.Settings, () => new SettingsPage { DataContext = new SettingsPageViewModel() }),
    ];
}
