/*
 * Backs the remote devices page: it mirrors the SSO session into bindable state, loads the
 * signed-in user's devices into a private list, filters that list by a search box, and opens a
 * remote session window for a chosen host or a typed LAN address. SyncSession runs at construction
 * and on every SessionChanged event, and it clears the list on sign-out. Each command that changes
 * the list calls UpdateVisibleDevices afterwards, because the derived properties read the plain
 * list and raise no change events of their own. The commands set IsBusy while their async work
 * runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lumen.UI.Controls;
using BelvaDor.Models;
using BelvaDor.Services;
using BelvaDor.Views;

namespace BelvaDor.ViewModels;

public sealed partial class DevicesPageViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private string _userDisplayName = OnboardingText.For("Not signed in", "未登录");
    [ObservableProperty] private string _statusMessage = OnboardingText.For("Sign in with your Moon account to see your devices.", "登录 Moon 账号后可查看设备。");
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _lanAddress = string.Empty;
    [ObservableProperty] private string _lanHostKey = string.Empty;
    [ObservableProperty] private string _deviceSearch = string.Empty;
    /// <summary>
    /// Plain list with no change events; it is replaced or edited only through the methods below,
    /// each followed by UpdateVisibleDevices.
    /// </summary>
    private readonly List<DeviceItem> _devices = new();
    private RemoteSessionWindow? _sessionWindow;
    /// <summary>
    /// The trimmed search text is matched case-insensitively against name or id, so "lab" matches
    /// "Lab-PC", and an empty search matches every device.
    /// </summary>
    public IEnumerable<DeviceItem> VisibleDevices { get { var filter = DeviceSearch.Trim(); return _devices.Where(d => d.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase) || d.Id.Contains(filter, System.StringComparison.OrdinalIgnoreCase)); } }
    public bool HasDevices => _devices.Count > 0;
    /// <summary>
    /// True only when devices are loaded but the current search hides them all, which lets an empty
    /// list be told apart from a search with no hits.
    /// </summary>
    public bool NoSearchResults => HasDevices && !VisibleDevices.Any();
    partial void OnDeviceSearchChanged(string value) => UpdateVisibleDevices();
    private void UpdateVisibleDevices() { OnPropertyChanged(nameof(HasDevices)); OnPropertyChanged(nameof(VisibleDevices)); OnPropertyChanged(nameof(NoSearchResults)); }
    public DevicesPageViewModel()
    {
        // The services must exist before the session handler is attached and read.
        AppServices.EnsureInitialized();
        AppServices.Sso.SessionChanged += SyncSession;
        SyncSession();
        // Loads devices right away when a session is already present at startup.
        if (IsSignedIn) RefreshCommand.ExecuteAsync(null);
    }

    private void SyncSession()
    {
        var session = AppServices.Sso.CurrentSession;
        IsSignedIn = session is not null;
        UserDisplayName = session is null ? OnboardingText.For("Not signed in", "未登录") : OnboardingText.For($"Signed in as {session.DisplayName}", "已登录：" + session.DisplayName);
        if (!IsSignedIn)
        {
            _devices.Clear();
            // Clearing the search alone would not notify the bindings when it is already empty,
            // because the setter skips unchanged values, so the refresh below is still needed.
            DeviceSearch = string.Empty;
            UpdateVisibleDevices();
            StatusMessage = AppServices.Sso.SessionExpired
                ? OnboardingText.For("Your Moon session expired. Sign in again to reload your devices.", "Moon 登录已过期，请重新登录以加载设备。")
                : OnboardingText.For("Sign in with your Moon account to view and control your devices.", "登录 Moon 账号后即可查看和控制设备。");
        }
    }

    /// <summary>
    /// The callback passes progress text from the SSO flow straight into the status line.
    /// </summary>
    [RelayCommand]
    private async Task SignInAsync()
    {
        IsBusy = true;
        StatusMessage = OnboardingText.For("Complete Moon sign-in in your browser…", "请在浏览器中完成 Moon 登录…");
        // Sign-in is abandoned after three minutes of waiting on the browser.
        using var timeout = new CancellationTokenSource(System.TimeSpan.FromMinutes(3));
        try
        {
            await AppServices.Sso.SignInAsync(timeout.Token, status => StatusMessage = status);
            await RefreshAsync();
        }
        catch (System.OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            StatusMessage = OnboardingText.For("Sign-in timed out. Select Sign in with Moon SSO to try again.", "登录超时，请点击「登录 Moon 账号」重试。");
        }
        catch (System.Exception ex)
        {
            StatusMessage = OnboardingText.For("Sign-in failed: " + ex.Message, "登录失败。" + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        IsBusy = true;
        try
        {
            await AppServices.Sso.SignOutAsync();
            StatusMessage = OnboardingText.For("Signed out.", "已退出登录。");
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Sign-out failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Does nothing without a session, so the constructor and post-sign-in calls cannot load
        // devices anonymously.
        if (!IsSignedIn) return;
        IsBusy = true;
        StatusMessage = OnboardingText.For("Loading devices…", "正在加载设备…");
        try
        {
            var items = await AppServices.Api.ListDevicesAsync();
            // A sign-out during the request has already cleared the list, so stale results are
            // dropped.
            if (!IsSignedIn) return;
            _devices.Clear();
            _devices.AddRange(items);
            UpdateVisibleDevices();
            StatusMessage = items.Count == 0
                ? OnboardingText.For("No devices registered yet. Enable remote access on the This PC page.", "还没有注册设备。可在「本机被控」页启用远程控制。")
                : OnboardingText.For($"{items.Count} device(s), {items.Count(d => d.Online)} online.", $"共 {items.Count} 台设备，{items.Count(d => d.Online)} 台在线。");
        }
        catch (System.Exception ex)
        {
            // Errors caused by a sign-out in the meantime stay silent, so the signed-out message
            // stays in place.
            if (IsSignedIn) StatusMessage = OnboardingText.For("Failed to load devices. Select Refresh to retry. " + ex.Message, "设备加载失败，请点击刷新重试。" + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ConnectDevice(DeviceItem? device)
    {
        if (device is null) return;
        // Only devices of kind "host" can be connected to; anything else just updates the status
        // line.
        if (device.Kind != "host")
        {
            StatusMessage = "Select a host to connect.";
            return;
        }
        ShowSession(new RemoteSessionViewModel(device));
    }

    private void ShowSession(RemoteSessionViewModel model)
    {
        // At most one session window is kept, and opening another closes the current one.
        _sessionWindow?.Close();
        _sessionWindow = new RemoteSessionWindow { DataContext = model };
        _sessionWindow.Closed += (_, _) => _sessionWindow = null;
        _sessionWindow.Show();
    }

    [RelayCommand]
    private void ConnectLan()
    {
        if (string.IsNullOrWhiteSpace(LanAddress) || string.IsNullOrWhiteSpace(LanHostKey))
        {
            StatusMessage = "Enter both host IP:port and host public key for direct LAN connection.";
            return;
        }
        // The trimmed address is passed as the first two arguments, followed by the trimmed host
        // key.
        ShowSession(new RemoteSessionViewModel(LanAddress.Trim(), LanAddress.Trim(), LanHostKey.Trim()));
    }

    [RelayCommand]
    private async Task RemoveDeviceAsync(DeviceItem? device)
    {
        if (device is null) return;
        IsBusy = true;
        try
        {
            await AppServices.Api.DeleteDeviceAsync(device.Id);
            // The device leaves the local list only after the server delete succeeds, so a failure
            // leaves it shown.
            _devices.Remove(device);
            UpdateVisibleDevices();
            StatusMessage = "Removed " + device.Name + ".";
        }
        catch (System.Exception ex)
        {
            if (IsSignedIn) StatusMessage = "Remove failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
