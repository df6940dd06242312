/*
 * Backs the settings page. Theme and accent choices go straight to ThemeManager, the server
 * address is written back to AppConfig.ServerUrl, and diagnostics send a JSON request to the
 * native layer. The update commands check for, download and install new builds.
 * CheckForUpdatesAsync stores two manifests, the pending update and a full-installer fallback,
 * which the install commands and the browser download read later. IsCheckingUpdate is shared by
 * checking and installing. Every install path that succeeds ends the process with
 * Environment.Exit.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lumen.UI.Services;
using BelvaDor.Models;
using BelvaDor.Services;

namespace BelvaDor.ViewModels;

public partial class SettingsPageViewModel : ViewModelBase
{
    [ObservableProperty]

    private int _themeIndex = (int)ThemeManager.Mode;
    /// <summary>
    /// The index is cast straight to ThemeMode, so list positions must match the enum values; the
    /// initializer reads the current mode the same way.
    /// </summary>
    partial void OnThemeIndexChanged(int value) => ThemeManager.SetMode((ThemeMode)value);

    [ObservableProperty]

    private string _serverUrl = AppConfig.ServerUrl;
    partial void OnServerUrlChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            AppConfig.ServerUrl = value.Trim();
        }
    }

    public IReadOnlyList<AccentPreset> Accents => ThemeManager.AccentPresets;

    [RelayCommand]
    private void SetAccent(AccentPreset preset) => ThemeManager.SetAccent(preset.Color);

    [ObservableProperty]
    private string _diagnosticsText = "Click 'Run Diagnostics' to inspect local EasyTier coexistence.";
    [RelayCommand]
    private void RunDiagnostics()
    {
        // Native is read from AppServices, so initialization runs first; the native reply string
        // is shown unchanged.
        AppServices.EnsureInitialized();
        DiagnosticsText = AppServices.Native.Call("{\"method\":\"detect_easytier\"}");
    }

    [ObservableProperty]
    private string _updateStatus = $"Current build: {UpdateService.CurrentVersionCode}";

    [ObservableProperty]
    private bool _canInstallUpdate;

    [ObservableProperty]
    private bool _hasFullInstaller;

    [ObservableProperty]
    private bool _isCheckingUpdate;

    private RelhubManifest? _pendingManifest;
    private RelhubManifest? _fullInstaller;

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        AppServices.EnsureInitialized();
        IsCheckingUpdate = true;
        UpdateStatus = OnboardingText.For("Checking for updates…", "正在检查更新…");
        try
        {
            var result = await AppServices.Updates.CheckAsync();
            // A manifest is kept only when an update is available, so InstallUpdateAsync does
            // nothing otherwise. The full-installer fallback is stored whatever the result.
            _pendingManifest = result.UpdateAvailable ? result.Manifest : null;
            _fullInstaller = result.FullInstallerFallback;
            HasFullInstaller = _fullInstaller is not null;
            CanInstallUpdate = result.UpdateAvailable;
            UpdateStatus = result.Message;
        }
        catch (Exception ex)
        {
            // Both install flags are cleared, but the stored manifests keep their earlier values.
            UpdateStatus = OnboardingText.For("Update check failed. " + ex.Message, "检查更新失败。" + ex.Message);
            CanInstallUpdate = false;
            HasFullInstaller = false;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    [RelayCommand]
    private Task InstallUpdateAsync() => InstallAsync(_pendingManifest);

    [RelayCommand]
    private Task InstallFullUpdateAsync() => InstallAsync(_fullInstaller);

    [RelayCommand]
    private void OpenBrowserDownload()
    {
        // Managed-app builds send the browser to the setup platform and other builds to the full
        // package. The pending manifest is passed only while an install is offered.
        var platform = HostRelease.IsManagedApp(UpdateService.CurrentVersionCode)
            ? UpdateService.SetupPlatform
            : UpdateService.FullPlatform;
        var manifest = CanInstallUpdate ? _pendingManifest : null;
        var url = UpdateService.BrowserDownloadUrl(platform, manifest);
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The URL could not be opened by the shell, so the address is shown for the user to
            // copy instead.
            UpdateStatus = OnboardingText.For(
                "Open this download address in your browser. " + url,
                "请在浏览器中打开下载地址。" + url);
        }
    }

    public string BrowserDownloadText => OnboardingText.For("Download in browser", "在浏览器下载");

    private async Task InstallAsync(RelhubManifest? manifest)
    {
        // A null manifest or a running check or install returns silently, which stops a second
        // install from starting during the first.
        if (manifest is null || IsCheckingUpdate)
        {
            return;
        }

        IsCheckingUpdate = true;
        // Size is in bytes, so 52428800 / 1048576 is shown as "50.0 MB".
        UpdateStatus = $"Downloading v{manifest.VersionName} ({manifest.Size / 1048576.0:0.0} MB)...";
        try
        {
            // Setup and setup-delta packages are handed to the installer, and the app exits right
            // after it launches.
            if (manifest.Platform == UpdateService.SetupPlatform ||
                manifest.Platform == UpdateService.SetupDeltaPlatform(UpdateService.CurrentVersionCode))
            {
                await AppServices.Updates.LaunchInstallerAsync(manifest);
                Environment.Exit(0);
                return;
            }

            // An installed managed-app host is upgraded by an elevated helper given the target
            // version code. A non-zero exit code becomes an exception, so the catch block reports
            // it.
            if (HostRelease.IsManagedApp(UpdateService.CurrentVersionCode) && HostRelease.IsInstalled)
            {
                long targetCode = manifest.VersionCode;
                UpdateStatus = "Installing the verified host release (administrator approval required)...";
                int code = await ServicePipeClient.RunElevatedAsync($"--update-host {targetCode}");
                if (code != 0)
                {
                    throw new IOException("Host upgrade failed. Check for updates and retry.");
                }

                // The new host binary is started from its own directory before this process exits.
                Process.Start(new ProcessStartInfo(HostRelease.AppFor(targetCode))
                {
                    UseShellExecute = false,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(HostRelease.AppFor(targetCode))
                });
                Environment.Exit(0);
                return;
            }

            // In every other case the package is downloaded and hash-checked, then the file is
            // handed to the staged updater.
            string verifiedPath = await AppServices.Updates.DownloadAndVerifyAsync(manifest);
            UpdateStatus = "Verified SHA-256. Applying update and restarting...";
            UpdateService.StageAndLaunchUpdater(verifiedPath);
            Environment.Exit(0); // Let the updater overwrite our files.
        }
        catch (Exception ex)
        {
            // A failure only sets the status; finally clears the busy flag so the user can retry.
            UpdateStatus = "Update failed: " + ex.Message;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }
}
