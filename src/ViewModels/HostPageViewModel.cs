/*
 * View model for a host page that reads and drives a local host service over a pipe and registers
 * this computer with a server API. Status arrives as JSON from the pipe's "status" call and is
 * copied into observable properties, while PollNetworkAsync re-reads only the link states every
 * two seconds. Enabling remote access validates the PIN, has the service sign a server challenge,
 * registers the device with the API, hands the result back to the service and then stores the PIN.
 * When signing is refused as forbidden, the setup runs in an elevated process instead. Commands
 * that reach the service raise IsBusy, which disables CanEnableHost and pauses polling.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvaDor.Models;
using BelvaDor.Services;

namespace BelvaDor.ViewModels;

public sealed partial class HostPageViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as the machine name; a refresh replaces it only when the service reports a non-empty
    /// string name.
    /// </summary>
    [ObservableProperty] private string _hostName = Environment.MachineName;
    [ObservableProperty] private string _pin = string.Empty;
    /// <summary>
    /// "-" is shown whenever a successful status read has no string deviceId.
    /// </summary>
    [ObservableProperty] private string _deviceId = "-";
    [ObservableProperty] private string _etStatus = OnboardingText.State("stopped");
    [ObservableProperty] private string _signalStatus = OnboardingText.State("disconnected");
    [ObservableProperty] private string _agentStatus = OnboardingText.State("not running");
    [ObservableProperty] private string _statusMessage = OnboardingText.For("Checking local host service…", "正在检查本机被控服务…");
    /// <summary>
    /// CanEnableHost is computed from this flag and IsBusy, so both notify it; otherwise a bound
    /// button would not re-evaluate.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanEnableHost))] private bool _isSignedIn;
    [ObservableProperty] private bool _serviceRunning;
    [ObservableProperty] private bool _isRegistered;
    [ObservableProperty] private bool _pinSet;
    [ObservableProperty] private string _pinHint = OnboardingText.For("6 to 12 digits. Saved encrypted on this computer.", "请输入 6–12 位数字。PIN 会加密保存在本机。");
    [ObservableProperty] private bool _lanDirect;
    [ObservableProperty] private bool _callerIsAdmin;
    [ObservableProperty] private string _saveButtonText = OnboardingText.For("Enable & Save PIN", "启用并保存 PIN");
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanEnableHost))] private bool _isBusy;

    public bool CanEnableHost => IsSignedIn && !IsBusy;
    /// <summary>
    /// This has no backing field, so RefreshStatusCoreAsync raises its change by hand in its
    /// finally block.
    /// </summary>
    public string ServiceButtonText => HostRelease.IsInstalled
        ? OnboardingText.For("Start Host Service", "启动被控服务")
        : OnboardingText.InstallService;

    public HostPageViewModel()
    {
        AppServices.EnsureInitialized();
        AppServices.Sso.SessionChanged += SyncSession;
        // Reads the current session once, because SessionChanged only reports later changes.
        SyncSession();
        // The refresh is not awaited by the constructor; its failures are caught inside
        // RefreshStatusCoreAsync and shown in StatusMessage.
        _ = RefreshStatusCommand.ExecuteAsync(null);
    }

    private void SyncSession() => IsSignedIn = AppServices.Sso.IsSignedIn;

    [RelayCommand]
    private Task RefreshStatusAsync() => RefreshStatusCoreAsync(preserveMessage: false);

    /// <summary>
    /// preserveMessage lets callers that have just written their own outcome refresh the fields
    /// without that text being overwritten.
    /// </summary>
    private async Task RefreshStatusCoreAsync(bool preserveMessage)
    {
        IsBusy = true;
        try
        {
            var response = await AppServices.Pipe.CallAsync("status", null);
            // A missing Result counts as failure; only ServiceRunning changes, so the other fields
            // keep their previous values.
            if (!response.Ok || response.Result is not { } r)
            {
                ServiceRunning = false;
                if (!preserveMessage) StatusMessage = response.Error?.Message ?? "Failed to read host service status.";
                return;
            }

            ServiceRunning = true;
            // Each flag is false when its property is absent; a present non-boolean makes
            // GetBoolean throw, which lands in the catch below.
            IsRegistered = r.TryGetProperty("registered", out var reg) && reg.GetBoolean();
            PinSet = r.TryGetProperty("pinSet", out var ps) && ps.GetBoolean();
            PinHint = PinSet
                ? OnboardingText.For("A PIN is saved. Enter a new 6–12 digit PIN to change it.", "已加密保存 PIN。输入新的 6–12 位数字可更改。")
                : OnboardingText.For("6 to 12 digits. Saved encrypted on this computer.", "请输入 6–12 位数字。PIN 会加密保存在本机。");
            SaveButtonText = IsRegistered ? OnboardingText.For("Update PIN", "更新 PIN")
                : OnboardingText.For("Enable & Save PIN", "启用并保存 PIN");
            LanDirect = r.TryGetProperty("lanDirect", out var ld) && ld.GetBoolean();
            CallerIsAdmin = r.TryGetProperty("callerIsAdmin", out var ca) && ca.GetBoolean();
            DeviceId = r.TryGetProperty("deviceId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "-";
            if (r.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(name.GetString()))
                HostName = name.GetString()!;
            // The same parser serves the two-second poll.
            ReadNetworkStatus(r);
            if (!preserveMessage)
                StatusMessage = IsRegistered
                    ? OnboardingText.For($"Host active ({DeviceId}).", $"本机已注册（{DeviceId}）。")
                    : OnboardingText.For("The host service is running. Set a PIN to enable remote access.", "被控服务正在运行。设置 PIN 后即可启用远程控制。");
        }
        catch (Exception ex)
        {
            // Any failure, pipe or malformed JSON, marks the service as not running.
            ServiceRunning = false;
            if (!preserveMessage)
                StatusMessage = OnboardingText.For("Host service unreachable: " + ex.Message, "本机被控服务暂不可用。" + ex.Message);
        }
        finally
        {
            // Also runs after the early return above, so IsBusy is cleared on every path.
            IsBusy = false;
            OnPropertyChanged(nameof(ServiceButtonText));
        }
    }

    /// <summary>Poll ET/signal/agent state so the Host tab shows live link status.</summary>
    internal async Task PollNetworkAsync(CancellationToken ct)
    {
        // The first tick comes two seconds after the call, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Skips ticks while a command runs; IsBusy is checked again after the call because
                // a command may have started meanwhile.
                if (IsBusy) continue;
                try
                {
                    var resp = await AppServices.Pipe.CallAsync("status", null, ct);
                    if (resp.Ok && resp.Result is { } r && !IsBusy)
                        ReadNetworkStatus(r);
                }
                catch (IOException)
                {
                    // Only IOException is handled here, and polling continues at the next tick;
                    // cancellation through ct ends the loop quietly below.
                    SignalStatus = AgentStatus = EtStatus = OnboardingText.State("unavailable");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Reads live.agent, live.network.et.state and live.network.signal.state; e.g.
    /// {"live":{"agent":"running","network":{"et":{"state":"up"}}}} sets AgentStatus and EtStatus
    /// and leaves SignalStatus as it was. Without a "live" object nothing changes.
    /// </summary>
    private void ReadNetworkStatus(JsonElement r)
    {
        if (r.TryGetProperty("live", out var live) && live.ValueKind == JsonValueKind.Object)
        {
            AgentStatus = OnboardingText.State(live.TryGetProperty("agent", out var a) ? a.GetString() ?? "unknown" : "unknown");
            if (live.TryGetProperty("network", out var net) && net.ValueKind == JsonValueKind.Object)
            {
                if (net.TryGetProperty("et", out var et) && et.TryGetProperty("state", out var ets))
                    EtStatus = OnboardingText.State(ets.GetString() ?? "unknown");
                if (net.TryGetProperty("signal", out var sg) && sg.TryGetProperty("state", out var sgs))
                    SignalStatus = OnboardingText.State(sgs.GetString() ?? "unknown");
            }
        }
    }

    [RelayCommand]
    private async Task EnableHostAndSetPinAsync()
    {
        // "12345" fails the length check and "12345a" the digit check; validation happens before
        // IsBusy is raised.
        if (Pin.Length is < 6 or > 12 || !Pin.All(char.IsAsciiDigit))
        {
            StatusMessage = OnboardingText.For("PIN must be 6 to 12 digits.", "PIN 必须是 6–12 位数字。");
            return;
        }
        // The session supplies UserSub for both the signed payload and any elevated setup.
        if (!AppServices.Sso.IsSignedIn || AppServices.Sso.CurrentSession is not { } session)
        {
            StatusMessage = OnboardingText.SignInFirst;
            return;
        }

        IsBusy = true;
        try
        {
            StatusMessage = "Starting local host service...";
            await AppServices.Pipe.EnsureServiceRunningAsync();

            // The server's nonce is signed by the service and then sent back unchanged with that
            // signature to RegisterDeviceAsync.
            var challenge = await AppServices.Api.RequestChallengeAsync();
            var signPayload = JsonSerializer.Serialize(new SignRegistrationParams(challenge.Nonce, session.UserSub, "host"), AppJsonContext.Default.SignRegistrationParams);
            var signed = await AppServices.Pipe.CallAsync("sign_registration", signPayload);
            if (!signed.Ok)
            {
                // On "forbidden" the whole setup, including the PIN, is handed to an elevated
                // process and the API steps below are skipped.
                if (signed.Error?.Code == "forbidden")
                {
                    StatusMessage = "Requesting administrator permission (one UAC prompt)...";
                    var token = await AppServices.Sso.GetValidAccessTokenAsync() ?? throw new InvalidOperationException("Sign in required.");
                    // A GUID makes the path unique; errPath is that path plus ".err" and is read
                    // only if the exit code is not zero.
                    var tmpPath = Path.Combine(Path.GetTempPath(), $"moonrd-elev-{Guid.NewGuid():N}.json");
                    var errPath = tmpPath + ".err";
                    var payload = JsonSerializer.Serialize(
                        new ElevatedSetupPayload(AppConfig.ServerUrl, token, session.UserSub, HostName.Trim(), Pin),
                        AppJsonContext.Default.ElevatedSetupPayload);
                    await File.WriteAllTextAsync(tmpPath, payload);
                    try
                    {
                        // Exit code 0 is success; otherwise the .err file's text, or the bare
                        // code, is shown.
                        var code = await ServicePipeClient.RunElevatedAsync($"--elevated-setup \"{tmpPath}\"");
                        if (code == 0)
                        {
                            Pin = string.Empty;
                            StatusMessage = "Remote access enabled and PIN saved.";
                        }
                        else
                        {
                            var err = File.Exists(errPath) ? await File.ReadAllTextAsync(errPath) : $"exit code {code}";
                            StatusMessage = "Elevated setup failed: " + err;
                        }
                    }
                    finally
                    {
                        // Each delete is guarded on its own so one failure neither skips the other
                        // nor hides the result; the first file holds the access token and PIN.
                        try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                        try { if (File.Exists(errPath)) File.Delete(errPath); } catch { }
                    }
                    // Keeps the outcome message; the nested refresh clears IsBusy in its own
                    // finally.
                    await RefreshStatusCoreAsync(preserveMessage: true);
                    return;
                }
                StatusMessage = signed.Error?.Message ?? "Service refused to sign registration.";
                return;
            }
            // Ok is already true here, so this branch is taken only when Result is missing.
            if (!signed.Ok || signed.Result is not { } sigJson)
            {
                StatusMessage = signed.Error?.Message ?? "Service refused to sign registration.";
                return;
            }

            // A missing property throws, ending in the "Setup failed: " message below.
            var publicKey = sigJson.GetProperty("publicKey").GetString()!;
            var sig = sigJson.GetProperty("signature").GetString()!;

            // The server's reply supplies the device id and name, device token and roster key with
            // its id, all forwarded to the service.
            var reg = await AppServices.Api.RegisterDeviceAsync(new RegisterDeviceRequest(HostName.Trim(), "host", publicKey, challenge.Nonce, sig));
            var completePayload = JsonSerializer.Serialize(new CompleteRegistrationParams(
                AppConfig.ServerUrl, reg.Device.Id, session.UserSub, reg.Device.Name, reg.DeviceToken, reg.RosterKey, reg.RosterKeyId),
                AppJsonContext.Default.CompleteRegistrationParams);
            var complete = await AppServices.Pipe.CallAsync("complete_registration", completePayload);
            if (!complete.Ok)
            {
                StatusMessage = complete.Error?.Message ?? "Failed to save host registration.";
                return;
            }

            // set_pin is sent only after the service has accepted the registration.
            var pinResp = await AppServices.Pipe.CallAsync("set_pin", JsonSerializer.Serialize(new SetPinParams(Pin),
                AppJsonContext.Default.SetPinParams));
            if (!pinResp.Ok)
            {
                StatusMessage = pinResp.Error?.Message ?? "Failed to set PIN.";
                return;
            }

            // The PIN is cleared only on success, so a failed attempt can be retried without
            // retyping.
            Pin = string.Empty;
            StatusMessage = "Remote access enabled and PIN saved.";
            // This refresh does not preserve the message, so the line above is replaced by the
            // status-derived text, or by the error if the read fails.
            await RefreshStatusAsync();
        }
        catch (Exception ex) { StatusMessage = "Setup failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ToggleLanDirectAsync()
    {
        IsBusy = true;
        try
        {
            // Sends the current LanDirect value. The refresh that follows reloads it from the
            // service, so a failed call does not leave the toggle showing a state the service
            // lacks; on failure it keeps the service's error on screen.
            var resp = await AppServices.Pipe.CallAsync("set_lan_direct",
                JsonSerializer.Serialize(new SetLanDirectParams(LanDirect), AppJsonContext.Default.SetLanDirectParams));
            // The message reports the value that was sent, before the refresh reloads it.
            StatusMessage = resp.Ok
                ? "LAN direct " + (LanDirect ? "enabled" : "disabled") + "."
                : (resp.Error?.Message ?? "Failed.");
            await RefreshStatusCoreAsync(preserveMessage: !resp.Ok);
        }
        catch (Exception ex) { StatusMessage = "Failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task InstallSystemServiceAsync()
    {
        IsBusy = true;
        // IsBusy and this message are set before the try; the finally still clears IsBusy.
        StatusMessage = OnboardingText.For("Preparing the Windows host service (administrator approval required)…", "正在准备本机被控服务，需要管理员确认…");
        try
        {
            var code = await ServicePipeClient.InstallSystemServiceAsync();
            StatusMessage = code == 0
                ? OnboardingText.For("Windows host service started.", "本机被控服务已启动。")
                : OnboardingText.For($"Host service exited with code {code}.", $"被控服务启动失败，错误代码 {code}。");
            // On exit code 0 the refresh replaces the success text with the service's own status
            // message; on other codes the exit code stays visible.
            await RefreshStatusCoreAsync(preserveMessage: code != 0);
        }
        catch (Exception ex)
        {
            // An exception skips the refresh, so the status fields keep their earlier values.
            StatusMessage = "Install failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UnregisterAsync()
    {
        IsBusy = true;
        try
        {
            var resp = await AppServices.Pipe.CallAsync("unregister", null);
            // On success the refresh below replaces this text with the current status; on failure
            // the error stays.
            StatusMessage = resp.Ok ? "Host unregistered." : (resp.Error?.Message ?? "Unregister failed.");
            await RefreshStatusCoreAsync(preserveMessage: !resp.Ok);
        }
        catch (Exception ex) { StatusMessage = "Unregister failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
