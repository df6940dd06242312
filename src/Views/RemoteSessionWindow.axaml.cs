/*
 * Hosts a remote session view: it sizes the video surface to the session's aspect ratio, passes
 * pointer and keyboard input from the video host to the view model, and handles local shortcuts
 * for full screen and a send-text dialog. Each key press the model accepts is recorded so it can
 * be released when the host loses focus, the window deactivates or closes, or the text dialog
 * opens. Window-level tunnel handlers see keys before the video host, and mark local shortcuts
 * handled so the host does not forward them. The view model subscription follows the data context,
 * and the model is disposed on close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelvaDor.Services;
using BelvaDor.ViewModels;

namespace BelvaDor.Views;

public partial class RemoteSessionWindow : Window
{
    private WindowState _previousState;
    /// <summary>
    /// Physical key of the shortcut currently held down; its repeats and its release are swallowed
    /// so they never reach the remote side.
    /// </summary>
    private PhysicalKey _localKeyDown;
    private SendTextWindow? _textDialog;
    /// <summary>
    /// HID usages whose key-down the model accepted; a usage leaves the set only when its key-up
    /// send succeeds, so a failed release can be retried later.
    /// </summary>
    private readonly HashSet<uint> _heldKeys = [];
    private RemoteSessionViewModel? _model;
    public RemoteSessionWindow()
    {
        InitializeComponent();
        VideoArea.SizeChanged += (_, _) => FitVideo();
        SizeChanged += (_, e) =>
        {
            // Below 760 pixels wide the shortcut label hides and the display picker narrows.
            bool compact = e.NewSize.Width < 760;
            ShortcutLabel.IsVisible = !compact;
            DisplayPicker.Width = compact ? 113 : 166;
        };
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the old model first so a replaced model no longer drives this
            // window.
            if (_model is not null) _model.PropertyChanged -= OnSessionChanged;
            _model = DataContext as RemoteSessionViewModel;
            if (_model is not null) _model.PropertyChanged += OnSessionChanged;
            FitVideo();
        };
        VideoHost.HwndReady += async hwnd =>
        {
            if (DataContext is RemoteSessionViewModel vm) await vm.AttachHwndAndConnectAsync(hwnd);
        };
        Closed += (_, _) =>
        {
            if (_model is null) return;
            _model.PropertyChanged -= OnSessionChanged;
            _model.Dispose();
        };
        VideoHost.VideoPointer += (x, y, button, down, wheelX, wheelY) =>
        {
            if (DataContext is RemoteSessionViewModel vm && vm.InputEnabled)
            {
                // Focus only on a real button press, so later keys reach the host; moves and wheel
                // leave focus alone.
                if (down && button != 0) VideoHost.Focus();
                vm.SendPointer(x, y, button, down, wheelX, wheelY);
            }
        };
        VideoHost.KeyDown += OnKeyDown;
        VideoHost.KeyUp += OnKeyUp;
        AddHandler(KeyDownEvent, OnLocalShortcut, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnLocalShortcutReleased, RoutingStrategies.Tunnel);
        VideoHost.LostFocus += (_, _) => ReleaseRemoteKeys();
        Deactivated += (_, _) =>
        {
            ReleaseRemoteInput();
            // While the text dialog is open the shortcut key stays recorded; the dialog's own
            // cleanup clears it.
            if (_textDialog is null) _localKeyDown = PhysicalKey.None;
        };
        Closing += (_, _) => ReleaseRemoteInput();
    }

    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_model is not { } vm) return;
        switch (e.PropertyName)
        {
            case nameof(RemoteSessionViewModel.VideoAspect):
                FitVideo();
                break;
            case nameof(RemoteSessionViewModel.ShowPinPrompt) when vm.ShowPinPrompt:
                // Posted at Input priority so focus lands after the prompt appears; the check
                // repeats because the prompt may have closed meanwhile.
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsVisible && vm.ShowPinPrompt) PinEntry.Focus();
                }, DispatcherPriority.Input);
                break;
            case nameof(RemoteSessionViewModel.UseControllerMouse):
                VideoHost.ForwardMouse = vm.InputEnabled && vm.UseControllerMouse;
                if (vm.InputEnabled) VideoHost.Focus();
                break;
            case nameof(RemoteSessionViewModel.InputEnabled):
                VideoHost.ForwardMouse = vm.InputEnabled && vm.UseControllerMouse;
                if (vm.InputEnabled)
                {
                    VideoHost.Focus();
                    break;
                }

                // Input was switched off: held keys are forgotten without sending releases, the
                // dialog closes and full screen ends so the toolbar returns.
                _heldKeys.Clear();
                if (_textDialog?.IsVisible == true) _textDialog.Close();
                if (WindowState == WindowState.FullScreen) ToggleFullScreen();
                break;
        }
    }

    private void FitVideo()
    {
        double aspect = (DataContext as RemoteSessionViewModel)?.VideoAspect ?? 16.0 / 9.0;
        // Largest box of the aspect that fits the area: for 1000x500 at 16:9, width is min(1000,
        // 888.9) = 888.9 and height 500.
        double width = Math.Min(VideoArea.Bounds.Width, VideoArea.Bounds.Height * aspect);
        VideoHost.Width = width;
        VideoHost.Height = width / aspect;
    }

    private void OnFullScreenClick(object? sender, RoutedEventArgs e) => ToggleFullScreen();

    private void ToggleFullScreen()
    {
        bool enable = WindowState != WindowState.FullScreen;
        // The prior state is saved only on entering, so leaving restores maximized or normal.
        if (enable) _previousState = WindowState;
        Toolbar.IsVisible = !enable;
        WindowState = enable ? WindowState.FullScreen : _previousState;
        if (_textDialog is null) VideoHost.Focus();
    }

    private void OnDisconnectClick(object? sender, RoutedEventArgs e) => Close();

    private async void OnTypeTextClick(object? sender, RoutedEventArgs e) => await ShowTextDialogAsync();

    private async Task ShowTextDialogAsync()
    {
        if (_textDialog is not null || !IsVisible || DataContext is not RemoteSessionViewModel vm ||
            !vm.InputEnabled) return;
        // Release keys and pointer before the modal dialog takes focus so nothing stays pressed
        // remotely.
        ReleaseRemoteInput();
        var dialog = new SendTextWindow(vm.SendText);
        _textDialog = dialog;
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            _textDialog = null;
            _localKeyDown = PhysicalKey.None;
            if (IsVisible && vm.InputEnabled) VideoHost.Focus();
        }
    }

    private async void OnLocalShortcut(object? sender, KeyEventArgs e)
    {
        if (_model is not { InputEnabled: true }) return;
        // Swallow auto-repeat of the held shortcut so it does not toggle again or reach the
        // remote.
        if (e.PhysicalKey != PhysicalKey.None && e.PhysicalKey == _localKeyDown)
        {
            e.Handled = true;
            return;
        }

        if (e.PhysicalKey == PhysicalKey.Enter &&
            e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            e.Handled = true;
            _localKeyDown = e.PhysicalKey;
            await ShowTextDialogAsync();
            return;
        }

        // F11 toggles both ways; Escape only leaves full screen; no modifier may be held.
        if (e.KeyModifiers == KeyModifiers.None &&
            (e.PhysicalKey == PhysicalKey.F11 ||
             e.PhysicalKey == PhysicalKey.Escape && WindowState == WindowState.FullScreen))
        {
            ToggleFullScreen();
            _localKeyDown = e.PhysicalKey;
            e.Handled = true;
        }
    }

    private void OnLocalShortcutReleased(object? sender, KeyEventArgs e)
    {
        if (e.PhysicalKey == PhysicalKey.None || e.PhysicalKey != _localKeyDown) return;
        _localKeyDown = PhysicalKey.None;
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_model is not { InputEnabled: true }) return;
        uint usage = RemoteKeyboard.HidUsage(e.PhysicalKey);
        // Usage 0 means the key has no mapping, so the event is left unhandled.
        if (usage == 0) return;
        if (_model.SendKey(usage, true)) _heldKeys.Add(usage);
        e.Handled = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        uint usage = RemoteKeyboard.HidUsage(e.PhysicalKey);
        if (usage == 0) return;
        // Only recorded presses get a key-up, and the event is handled even when nothing is sent.
        if (DataContext is RemoteSessionViewModel vm && _heldKeys.Contains(usage) && vm.SendKey(usage, false))
        {
            _heldKeys.Remove(usage);
        }

        e.Handled = true;
    }

    private void ReleaseRemoteKeys()
    {
        if (DataContext is RemoteSessionViewModel vm)
        {
            // Usages whose release send returns false stay in the set.
            _heldKeys.RemoveWhere(usage => vm.SendKey(usage, false));
        }
    }

    private void ReleaseRemoteInput()
    {
        ReleaseRemoteKeys();
        VideoHost.ReleasePointer();
    }
}
