using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvaDor.Models;
using BelvaDor.Services;
using System.Text.Json;

namespace BelvaDor.ViewModels
{
    public sealed partial class RemoteSessionViewModel : ViewModelBase, IDisposable
    {
        // Target address for the deferred (demo) connection.
        private readonly string _addr;
        private readonly string _hostPublicKey;
        // The native video/input surface window attached to the Rust pump.
        private nint _hwnd;
        private readonly DeviceItem? _device;
        private readonly RememberedHost? _rememberedHost;
        private string? _pendingPin;
        // Canonical session id assigned to the current Rust worker, not to this view.
        private string? _sessionId;
        private string? _viewerDeviceId;
        private HostPairing? _offeredPairing;
        private bool _rememberRequested;
        // Whether auth_failed came from a paired connection whose PIN fallback remains possible.
        private bool _retryWithPin;
        // Display shown by the retained video surface. Input is routed by this id, not coordinates.
        private uint _presentedDisplayId;
        private bool _updatingDisplays;
        private bool _displaySwitchSupported;
        private readonly CancellationTokenSource _closed = new();
        // A selection announced during diagnostics is not actually sent until the live video surface exists.
        private uint _announcedDisplayId = 1;

        public bool CanRememberDevice => _rememberedHost is not null;

        public ObservableCollection<DisplayInfo> Displays { get; } = [];

        public RemoteSessionViewModel(string hostName, string addr, string hostPublicKey)
        {
            _hostName = hostName;
            _addr = addr;
            _hostPublicKey = hostPublicKey;
            AppServices.Native.EventReceived += OnNativeEvent;
        }

        public RemoteSessionViewModel(DeviceItem device)
            : this(device.Name, "", device.PublicKey)
        {
            _device = device;
            // Pairings are stored only on Windows with a signed-in session. Elsewhere
            // CanRememberDevice is false and remember requests are never sent.
            if (OperatingSystem.IsWindows()
                && AppServices.Sso.CurrentSession is { } session)
            {
                var dataDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BelvaDor");
                _rememberedHost = new RememberedHost(
                    dataDir,
                    AppConfig.ServerUrl,
                    session.UserSub,
                    device);
            }
        }

        [ObservableProperty] private string _hostName;
        [ObservableProperty] private string _connectionState = "Connecting...";
        [ObservableProperty] private bool _showPinPrompt;
        [ObservableProperty] private bool _canReconnect;
        [ObservableProperty] private string _pinInput = string.Empty;
        [ObservableProperty] private bool _rememberDevice = true;
        [ObservableProperty] private bool _useControllerMouse = true;
        [ObservableProperty] private DisplayInfo? _selectedDisplay;
        [ObservableProperty] private bool _inputEnabled;
        [ObservableProperty] private bool _canSelectDisplay;
        [ObservableProperty] private string _bannerMessage = string.Empty;
        [ObservableProperty] private double _videoAspect = 16.0 / 9.0;

        public async Task AttachHwndAndConnectAsync(nint hwnd)
        {
            _hwnd = hwnd;
            // Cleared up front so Reconnect cannot be triggered again while this attempt runs.
            CanReconnect = false;
            BannerMessage = string.Empty;
            ConnectionState = "Connecting…";

            if (_device is not null)
            {
                // A saved pairing is tried first without a PIN. Without one, the user is asked for
                // the PIN before any connection starts.
                _offeredPairing = _rememberedHost?.Load();
                if (_offeredPairing is null)
                {
                    PromptForPin();
                    return;
                }

                await ConnectDeviceAsync(_device, pin: null);
                return;
            }

            // Prototype/demo path only: no mTLS material is available to this preview UI.
            // Never treat an empty certificate as authenticated. Connect to the host and
            // let the Rust engine enter PIN-only mode using its present PIN.
            var responseText = AppServices.Native.Call("{\"method\":\"generate_device_key\"}");

            using JsonDocument resp = JsonDocument.Parse(responseText);
            // A missing or false ok is treated as failure, so the UI never presents a session the
            // engine did not start.
            if (!resp.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                // Surface the error state instead of faking the "connected"
                // remote-session UI.
                ConnectionState = "Native engine unavailable";
                CanReconnect = true;
                return;
            }

            var seed = resp.RootElement.GetProperty("result").GetProperty("seed").GetString()!;

            try
            {
                StartConnection(new FfiConnectParams(_addr, _hostPublicKey, seed, "viewer-local",
                    Environment.MachineName, (ulong)_hwnd, null, null));
            }
            catch (System.IO.IOException ex)
            {
                ConnectionState = "Could not connect";
                BannerMessage = ex.Message;
                CanReconnect = true;
            }
        }

        [RelayCommand]
        private Task ReconnectAsync()
        {
            // Blocks repeat reconnects while an attempt is in progress and after the view is
            // closed.
            if (!CanReconnect || _closed.IsCancellationRequested)
                return Task.CompletedTask;
            return AttachHwndAndConnectAsync(_hwnd);
        }

        private void StartConnection(FfiConnectParams connection)
        {
            // Each attempt gets a fresh id, so events still draining from an earlier worker fail
            // the ownership check in OnNativeEvent.
            _sessionId = Guid.NewGuid().ToString("N");
            _viewerDeviceId = connection.ViewerDeviceId;
            _rememberRequested = false;
            _retryWithPin = false;

            var request = new FfiRequest<FfiConnectParams>(
                "connect",
                connection with { ClientSessionId = _sessionId });
            var reqJson = JsonSerializer.Serialize(
                request,
                AppJsonContext.Default.FfiRequestFfiConnectParams);
            try
            {
                // connect / pointer / key are fire-and-forget over the FFI; the connection
                // progression then arrives as NativeEventStream events. Result errors here
                // only report invalid arguments to this specific worker creation.
                DeviceConnection.NativeResult(reqJson);
            }
            catch
            {
                // No worker exists for this id, so no event may be accepted for it.
                _sessionId = null;
                throw;
            }
        }

        [RelayCommand]
        private async Task SubmitPinAsync()
        {
            // A PIN must be 6 to 12 ASCII digits. Anything else is ignored and the prompt stays
            // open with the input intact.
            if (PinInput.Length is < 6 or > 12 || !PinInput.All(char.IsAsciiDigit))
                return;

            var pin = PinInput;
            PinInput = string.Empty;
            ShowPinPrompt = false;
            BannerMessage = string.Empty;

            // A paired launch can have outdated/unverified pairing material. Retry this
            // specific device with its PIN while Rust retains the host handshake provenance.
            if (_sessionId is null && _device is not null)
            {
                await ConnectDeviceAsync(_device, pin);
                return;
            }

            // The completion prompt may target a direct connection or a retry attached to a
            // host connection Rust currently owns.
            SendPin(pin);
        }

        private async Task ConnectDeviceAsync(DeviceItem device, string? pin)
        {
            ShowPinPrompt = false;
            ConnectionState = "Connecting…";
            // Linked to _closed so closing the view cancels preparation. That case is swallowed
            // silently, while the 35 second timeout is reported as "Connection timed out."
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(35));
            try
            {
                var connection = await DeviceConnection.PrepareAsync(device, timeout.Token);
                // PrepareAsync may return after the deadline. In that case the connection is not
                // started.
                timeout.Token.ThrowIfCancellationRequested();
                // A saved pairing belongs to one viewer device id. If preparation yields a
                // different id, the pairing cannot match, so it is discarded and the PIN is
                // required.
                if (_offeredPairing is { } offered
                    && offered.ViewerDeviceId != connection.ViewerDeviceId)
                {
                    ForgetOfferedPairing();
                    PromptForPin();
                    return;
                }

                _pendingPin = pin;
                StartConnection(connection with
                {
                    Hwnd = (ulong)_hwnd,
                    PairingId = _offeredPairing?.Id,
                    PairingKey = _offeredPairing?.Key,
                });
            }
            catch (OperationCanceledException) when (_closed.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _pendingPin = null;
                ConnectionState = "Could not connect";
                BannerMessage = ex is OperationCanceledException
                    ? "Connection timed out."
                    : ex.Message;
                CanReconnect = true;
            }
        }

        private void PromptForPin()
        {
            ShowPinPrompt = true;
            ConnectionState = "Enter host PIN";
        }

        private void ForgetOfferedPairing()
        {
            if (_offeredPairing is { } offered)
                _rememberedHost?.Forget(offered);
            _offeredPairing = null;
        }

        private void SendPin(string pin)
        {
            // Remembering needs both the checkbox and local storage for pairings.
            _rememberRequested = RememberDevice && CanRememberDevice;
            var request = new FfiRequest<FfiSubmitPinParams>(
                "submit_pin",
                new FfiSubmitPinParams(pin, _rememberRequested, Environment.MachineName));
            var reqJson = JsonSerializer.Serialize(
                request, AppJsonContext.Default.FfiRequestFfiSubmitPinParams);
            try
            {
                DeviceConnection.NativeResult(reqJson);
            }
            catch (System.IO.IOException ex)
            {
                // Return to the prompt for invalid/stale worker input instead of leaving the
                // user in a state with no possible next interaction.
                BannerMessage = ex.Message;
                // Only device connections can re-prompt. A direct connection just keeps the
                // banner.
                if (_device is not null)
                    PromptForPin();
                return;
            }
            ShowPinPrompt = false;
            ConnectionState = "Authenticating…";
        }

        [RelayCommand]
        private void SendCtrlAltDel()
        {
            AppServices.Native.Call(
                "{\"method\":\"send_special\",\"params\":{\"kind\":\"ctrl_alt_del\"}}");
        }

        [RelayCommand]
        private void LockHost()
        {
            AppServices.Native.Call("{\"method\":\"send_special\",\"params\":{\"kind\":\"lock\"}}");
        }

        [RelayCommand]
        private void Disconnect()
        {
            AppServices.Native.Call("{\"method\":\"disconnect\"}");
        }

        /// <summary>Routes a remote-display mouse event to the Rust input controller.</summary>
        /// <param name="x">Remote X, normalized 0..65535 across the virtual desktop.</param>
        /// <param name="y">Remote Y, normalized 0..65535 across the virtual desktop.</param>
        /// <param name="button">0 = none/move, 1 = left, 2 = right, 3 = middle.</param>
        /// <param name="pressed">Button down vs up.</param>
        /// <param name="wheelX">Horizontal scroll clicks, mouse-right positive.</param>
        /// <param name="wheelY">Vertical scroll clicks, wheel-away positive.</param>
        public void SendPointer(uint x, uint y, int button, bool pressed, int wheelX, int wheelY)
        {
            // Zero means no display is presented: none has been confirmed yet, or the session
            // disconnected. Coordinates are meaningless without a target display.
            if (_presentedDisplayId is 0)
                return;
            // While a switch is pending (switching supported but selection locked), pointer input
            // is dropped rather than sent to the outgoing display.
            if (!CanSelectDisplay && _displaySwitchSupported)
                return;

            var request = new FfiRequest<FfiPointerParams>(
                "send_pointer",
                new FfiPointerParams(_presentedDisplayId, x, y, button, pressed, wheelX, wheelY));
            var reqJson = JsonSerializer.Serialize(
                request, AppJsonContext.Default.FfiRequestFfiPointerParams);
            AppServices.Native.Call(reqJson);
        }

        /// <summary>Routes a keyboard event; returns false when there is no live input session.</summary>
        public bool SendKey(uint scancode, bool pressed) =>
            SendKey(new FfiKeyParams(scancode, false, pressed, ""));

        /// <summary>
        /// Routes text produced through the platform text pipeline. It accompanies the
        /// underlying key event; the Rust side injects only its non-control characters.
        /// </summary>
        public bool SendText(string text) => SendKey(new FfiKeyParams(0, false, false, text));

        private bool SendKey(FfiKeyParams key)
        {
            // No native call is made before the session reports connected, and none after it
            // disconnects.
            if (!InputEnabled)
                return false;

            var request = new FfiRequest<FfiKeyParams>("send_key", key);
            var reqJson = JsonSerializer.Serialize(
                request, AppJsonContext.Default.FfiRequestFfiKeyParams);
            using var doc = JsonDocument.Parse(AppServices.Native.Call(reqJson));
            // True only when the native reply explicitly reports ok as true.
            return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
        }

        private void SelectConfirmedDisplay(uint id)
        {
            // Setting SelectedDisplay from code would otherwise run OnSelectedDisplayChanged and
            // send select_display back to the host.
            _updatingDisplays = true;
            // DisplayInfo uses reference equality. Re-read the collection rather than preserving
            // an object whose topology ID may have been replaced during negotiation.
            SelectedDisplay = Displays.FirstOrDefault(d => d.Id == id);
            _updatingDisplays = false;
        }

        /// <summary>
        /// Native events arrive on the FFI reader thread and must be marshalled to the UI.
        /// A new connection may replace this view while an older reader is still draining, so
        /// ownership of every event is checked against the canonical worker id.
        /// </summary>
        private void OnNativeEvent(JsonDocument doc)
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("clientSessionId", out var ownerElement))
                return;
            // An uncorrelated event is advisory/global and must not be rendered as proof of
            // ownership. Every worker launched by this UI supplies its canonical generation.
            if (ownerElement.GetString() is not { } sessionId)
                return;

            var type = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;
            // The posted callback re-parses this copied text, so it does not depend on the
            // caller's document being usable after this handler returns.
            var raw = root.GetRawText();

            Dispatcher.UIThread.Post(() =>
            {
                // Events are compared against the current _sessionId on the UI thread, not when
                // they arrive. A reconnect that started after the event was queued still makes
                // that event stale, and it is dropped. Events are also dropped once the view is
                // closed.
                if (_closed.IsCancellationRequested || sessionId != _sessionId)
                    return;

                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                switch (type)
                {
                    case "state":
                        if (root.TryGetProperty("state", out var state)
                            && state.GetString() == "retrying_transport")
                            ConnectionState = "Retrying the network connection…";
                        break;

                    // A request for the secret means the saved pairing was not accepted, so it is
                    // deleted. A PIN entered before the worker started is sent once, then cleared.
                    case "need_secret":
                        if (_offeredPairing is not null)
                        {
                            ForgetOfferedPairing();
                            BannerMessage = "This host no longer recognizes the saved pairing. Enter its PIN again.";
                        }
                        if (_pendingPin is { } pin)
                        {
                            _pendingPin = null;
                            SendPin(pin);
                        }
                        else
                        {
                            PromptForPin();
                        }
                        break;

                    case "connected":
                        BannerMessage = string.Empty;
                        InputEnabled = true;
                        CanReconnect = false;
                        ShowPinPrompt = false;
                        ConnectionState = "Connected";
                        break;
                    case "pairing_granted":
                        // Only a grant answering this attempt's remember request is saved.
                        // Clearing the flag first makes a repeated grant a no-op.
                        if (_rememberRequested
                            && _rememberedHost is { } host
                            && _viewerDeviceId is not null)
                        {
                            _rememberRequested = false;
                            try
                            {
                                host.Save(new HostPairing(
                                    _viewerDeviceId,
                                    root.GetProperty("pairingId").GetString()!,
                                    root.GetProperty("pairingKey").GetString()!));
                            }
                            catch (Exception ex) when (ex is System.IO.IOException
                                or UnauthorizedAccessException
                                or System.Security.Cryptography.CryptographicException)
                            {
                                // The connection itself already exists. Do not retroactively
                                // revoke the host's new pairing if local persistence failed.
                                BannerMessage = "Could not save the pairing on this PC. The host PIN will be needed next time.";
                            }
                        }
                        break;
                    case "pairing_declined":
                        if (_rememberRequested)
                            BannerMessage = "The host could not save this pairing. Its PIN will be needed next time.";
                        _rememberRequested = false;
                        break;

                    case "video_started":
                        ConnectionState = "Connected · video active";
                        // A zero height is skipped so the aspect never divides by zero. For
                        // example, 2560x1440 gives 1.777…
                        if (root.TryGetProperty("width", out var width)
                            && root.TryGetProperty("height", out var height)
                            && height.GetUInt32() > 0)
                        {
                            VideoAspect = (double)width.GetUInt32() / height.GetUInt32();
                        }
                        // Falls back to the last announced active display, which starts at 1
                        // before any displays event arrives.
                        _presentedDisplayId = root.TryGetProperty("displayId", out var displayId)
                            ? displayId.GetUInt32()
                            : _announcedDisplayId;
                        _displaySwitchSupported = root.TryGetProperty("canSwitchDisplay", out var canSwitch)
                            && canSwitch.GetBoolean();
                        // Do not reapply the optimistic SelectedDisplay setter: Rust may already
                        // have started replacing video at a different mode or topology.
                        SelectConfirmedDisplay(_presentedDisplayId);
                        // Re-enables selection that OnSelectedDisplayChanged locked while the
                        // switch was in flight.
                        CanSelectDisplay = _displaySwitchSupported;
                        break;

                    case "auth_failed":
                        BannerMessage = "Authentication failed: " + (root.TryGetProperty("reason", out var r)
                            ? r.GetString()
                            : "");
                        // Only device connections can fall back to the PIN. Direct connections
                        // have nothing to re-prepare.
                        _retryWithPin = _device is not null
                            && root.TryGetProperty("retryWithPin", out var retryWithPin)
                            && retryWithPin.GetBoolean();
                        if (_retryWithPin && _offeredPairing is not null)
                        {
                            ForgetOfferedPairing();
                            BannerMessage = "The saved pairing could not be verified. Enter the host PIN again.";
                        }
                        break;

                    case "notice":
                        BannerMessage = root.TryGetProperty("message", out var notice)
                            ? notice.GetString() ?? ""
                            : "";
                        break;

                    case "displays":
                        if (!root.TryGetProperty("displays", out var displays))
                            break;
                        var displayList = JsonSerializer.Deserialize(
                            displays.GetRawText(),
                            AppJsonContext.Default.ListDisplayInfo);
                        if (displayList is null)
                            break;
                        // Remembered so that a video_started event without displayId can still
                        // route input to the host's active display.
                        _announcedDisplayId = root.GetProperty("activeId").GetUInt32();
                        // The flag is raised before Clear so no selection change during the
                        // rebuild is sent to the host. SelectConfirmedDisplay lowers it again when
                        // it finishes.
                        _updatingDisplays = true;
                        Displays.Clear();
                        foreach (var d in displayList)
                            Displays.Add(d);
                        SelectConfirmedDisplay(_announcedDisplayId);
                        break;

                    case "disconnected":
                        // Computed before ShowPinPrompt is cleared below. A session that ended at
                        // the PIN prompt or after a PIN-retryable auth failure returns to the
                        // prompt instead of offering Reconnect.
                        var retryDevice = _device is not null
                            && (ShowPinPrompt || _retryWithPin);
                        // Clearing the owner makes any later event from this worker stale, and
                        // Dispose will not send another disconnect.
                        _sessionId = null;
                        InputEnabled = false;
                        CanSelectDisplay = false;
                        _displaySwitchSupported = false;
                        _presentedDisplayId = 0;
                        _pendingPin = null;
                        ConnectionState = "Disconnected (" + (root.TryGetProperty("reason", out var reason)
                            ? reason.GetString()
                            : "closed") + ")";
                        ShowPinPrompt = false;
                        if (retryDevice)
                            PromptForPin();
                        else
                            CanReconnect = true;
                        break;
                }
            });
        }

        partial void OnSelectedDisplayChanged(DisplayInfo? value)
        {
            // Ignores code-driven updates, changes while a switch is pending, cleared selections,
            // and re-selecting the display already shown.
            if (_updatingDisplays || !CanSelectDisplay || value is null || value.Id == _presentedDisplayId)
                return;

            var request = new FfiRequest<FfiSelectDisplayParams>(
                "select_display",
                new FfiSelectDisplayParams(value.Id));
            var reqJson = JsonSerializer.Serialize(
                request, AppJsonContext.Default.FfiRequestFfiSelectDisplayParams);
            try
            {
                DeviceConnection.NativeResult(reqJson);
                // This remains active until video_started swaps native surfaces.
                CanSelectDisplay = false;
                ConnectionState = "Switching display…";
            }
            catch (Exception ex)
            {
                // Restores the selection to what is actually on screen, so the list does not show
                // a display the host never switched to.
                SelectConfirmedDisplay(_presentedDisplayId);
                BannerMessage = "Could not switch display: " + ex.Message;
            }
        }

        public void Dispose()
        {
            // Cancelled first so UI callbacks already queued and an in-flight ConnectDeviceAsync
            // see the view as closed.
            _closed.Cancel();
            _pendingPin = null;
            AppServices.Native.EventReceived -= OnNativeEvent;
            // A disconnect is sent only while this view still owns a worker.
            if (_sessionId is not null)
                Disconnect();
        }
    }
}
