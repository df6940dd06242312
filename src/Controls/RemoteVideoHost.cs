using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace BelvaDor.Controls;

/// <summary>
/// The surface the engine presents the remote video on. It hands the window's native handle to the
/// session once it is loaded, and turns pointer input over it into normalised remote coordinates.
/// </summary>
public class RemoteVideoHost : Border
{
    private readonly HashSet<int> _heldButtons = [];
    private (uint X, uint Y) _lastPosition;
    private bool _hwndRaised;

    public RemoteVideoHost()
    {
        Focusable = true;
        Background = Brushes.Transparent;
    }

    /// <summary>Raised once, with the native handle of the window that holds this control.</summary>
    public event Action<nint>? HwndReady;

    /// <summary>x, y (0..65535 over the control), button (0 move, 1 left, 2 right, 3 middle), pressed, wheel clicks x and y.</summary>
    public event Action<uint, uint, int, bool, int, int>? VideoPointer;

    public bool ForwardMouse { get; set; }

    /// <summary>Sends the release of every button still held.</summary>
    public void ReleasePointer()
    {
        foreach (var button in _heldButtons.ToArray())
            VideoPointer?.Invoke(_lastPosition.X, _lastPosition.Y, button, false, 0, 0);
        _heldButtons.Clear();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (_hwndRaised || TopLevel.GetTopLevel(this)?.TryGetPlatformHandle() is not { } handle)
            return;
        _hwndRaised = true;
        HwndReady?.Invoke(handle.Handle);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Forward(e, 0, false, 0, 0);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Forward(e, ButtonOf(e.GetCurrentPoint(this).Properties.PointerUpdateKind), true, 0, 0);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        Forward(e, ButtonOf(e.GetCurrentPoint(this).Properties.PointerUpdateKind), false, 0, 0);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        Forward(e, 0, false, (int)Math.Round(e.Delta.X), (int)Math.Round(e.Delta.Y));
    }

    private static int ButtonOf(PointerUpdateKind kind) => kind switch
    {
        PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => 1,
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => 2,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => 3,
        _ => 0,
    };

    private void Forward(PointerEventArgs e, int button, bool pressed, int wheelX, int wheelY)
    {
        if (!ForwardMouse || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;
        var point = e.GetPosition(this);
        _lastPosition = (Normalise(point.X, Bounds.Width), Normalise(point.Y, Bounds.Height));
        if (button != 0 && pressed)
            _heldButtons.Add(button);
        else if (button != 0)
            _heldButtons.Remove(button);
        VideoPointer?.Invoke(_lastPosition.X, _lastPosition.Y, button, pressed, wheelX, wheelY);
        e.Handled = true;
    }

    private static uint Normalise(double value, double extent) => (uint)Math.Clamp(value / extent * 65535, 0, 65535);
}
