/*
 * Drives remote-session view models against a FakeHost through the native engine. It checks the
 * PIN prompt, host-key refusal, display switching, input, special keys and closing, plus the
 * send-text window and the diagnostics answer. Bodies run inside Ui.Run and wait with Ui.WaitFor,
 * because state changes arrive as jobs posted to the UI thread. AtPinPrompt and Connected build
 * the two common starting points: stopped at the PIN prompt, or past it with the correct PIN and
 * video active.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelvaDor.ViewModels;
using BelvaDor.Views;
using Xunit;

namespace BelvaDor.Tests;

/// <summary>Sessions through the engine stand-in (libmoonrd_ffi.so beside the tests) and a host in the test.</summary>
public class RemoteSessionTests
{
    private static async Task<RemoteSessionViewModel> AtPinPrompt(FakeHost host)
    {
        AppServices.EnsureInitialized();
        var vm = new RemoteSessionViewModel("office", host.Address, FakeHost.Key);
        // Attaches with a zero window handle, then waits for the engine to ask for the PIN.
        await vm.AttachHwndAndConnectAsync(0);
        Assert.True(await Ui.WaitFor(() => vm.ShowPinPrompt));
        return vm;
    }

    private static async Task<RemoteSessionViewModel> Connected(FakeHost host)
    {
        var vm = await AtPinPrompt(host);
        vm.PinInput = FakeHost.Pin;
        await vm.SubmitPinCommand.ExecuteAsync(null);
        Assert.True(await Ui.WaitFor(() => vm.ConnectionState == "Connected · video active"));
        return vm;
    }

    [Fact]
    public Task DirectConnect_PinPrompt_WrongThenRightPin_Connects() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        var vm = await AtPinPrompt(host);
        Assert.Equal("Enter host PIN", vm.ConnectionState);

        vm.PinInput = "000000";
        await vm.SubmitPinCommand.ExecuteAsync(null);
        // A wrong PIN returns to the prompt with a failure banner instead of disconnecting, so the
        // right PIN can follow in the same session.
        Assert.True(await Ui.WaitFor(() => vm.ShowPinPrompt && vm.BannerMessage == "Authentication failed: wrong PIN"));

        vm.PinInput = FakeHost.Pin;
        await vm.SubmitPinCommand.ExecuteAsync(null);
        Assert.True(await Ui.WaitFor(() => vm.ConnectionState == "Connected · video active"));
        Assert.True(vm.InputEnabled);
        Assert.False(vm.ShowPinPrompt);
        // The aspect follows the first display, 1920 by 1080, about 1.778, compared to three
        // decimals.
        Assert.Equal(1920.0 / 1080, vm.VideoAspect, 3);
        Assert.Equal(["Display 1", "Display 2"], vm.Displays.Select(d => d.Name));
        Assert.Equal(1u, vm.SelectedDisplay!.Id);
        vm.Dispose();
    });

    [Fact]
    public Task WrongHostKey_EndsDisconnected_WithReconnect() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        AppServices.EnsureInitialized();
        // The key differs from FakeHost.Key, so the session is refused and ends reconnectable.
        var vm = new RemoteSessionViewModel("office", host.Address, "another-key");
        await vm.AttachHwndAndConnectAsync(0);
        Assert.True(await Ui.WaitFor(() => vm.CanReconnect));
        Assert.Equal("Disconnected (refused: host key mismatch)", vm.ConnectionState);
        vm.Dispose();
    });

    [Fact]
    public Task DisplaySwitch_ChangesThePresentedDisplay_AndAFailedOneRestoresIt() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        var vm = await Connected(host);
        vm.SelectedDisplay = vm.Displays[1];
        // Selection is disabled from the moment a switch starts until it completes.
        Assert.False(vm.CanSelectDisplay);
        Assert.True(await Ui.WaitFor(() => vm.CanSelectDisplay && Math.Abs(vm.VideoAspect - 1280.0 / 1024) < 1e-6));
        Assert.Equal(2u, vm.SelectedDisplay!.Id);
        // The host got exactly one select_display request, carrying id 2.
        Assert.Equal(2, (int)host.OfType("select_display").Single()["displayId"]!);

        // The host goes away; its "disconnected" event is still queued on the UI thread when the
        // selection changes, so the engine refuses the switch.
        host.Drop();
        // Gives the drop time to reach the engine before the selection changes.
        Thread.Sleep(500);
        vm.SelectedDisplay = vm.Displays[0];
        // The failed switch puts the previous selection back, so the id is still 2.
        Assert.Equal(2u, vm.SelectedDisplay!.Id);
        Assert.Equal("Could not switch display: not connected", vm.BannerMessage);
        vm.Dispose();
    });

    [Fact]
    public Task Input_ReachesTheHost_OnlyWhileConnected() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        var vm = await Connected(host);
        // A view with no connection of its own sends nothing, though the engine has a live session.
        var idle = new RemoteSessionViewModel("office", host.Address, FakeHost.Key);
        // This view model never connected, so the key is refused and the pointer call sends
        // nothing.
        Assert.False(idle.SendKey(4, true));
        idle.SendPointer(100, 100, 1, true, 0, 0);

        // Coordinates reach the host unchanged, as the pointer record's 32768 and 16384 on display
        // 1 show.
        vm.SendPointer(32768, 16384, 1, true, 0, 0);
        Assert.True(vm.SendKey(4, true));
        Assert.True(vm.SendText("héllo"));
        // Two key records are expected, one for the key and one for the non-ASCII text.
        Assert.True(await Ui.WaitFor(() => host.OfType("key").Count() == 2 && host.OfType("pointer").Any()));
        var pointer = host.OfType("pointer").Single();
        Assert.Equal((1, 32768, 16384, true), ((int)pointer["displayId"]!, (int)pointer["x"]!, (int)pointer["y"]!, (bool)pointer["pressed"]!));
        Assert.Equal("héllo", (string?)host.OfType("key").Last()["text"]);
        idle.Dispose();
        vm.Dispose();
    });

    [Fact]
    public Task SpecialKeys_AndClosing_ReachTheHost() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        var vm = await Connected(host);
        vm.SendCtrlAltDelCommand.Execute(null);
        Assert.True(await Ui.WaitFor(() => vm.BannerMessage == "Special: ctrl_alt_del"));
        vm.LockHostCommand.Execute(null);
        Assert.True(await Ui.WaitFor(() => vm.BannerMessage == "Special: lock"));
        vm.Dispose();
        // Disposing the view model sends bye to the host.
        Assert.True(await Ui.WaitFor(() => host.OfType("bye").Any()));
    });

    [Fact]
    public Task SubmitPin_IgnoresShortOrNonDigitPins() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        var vm = await AtPinPrompt(host);
        foreach (var pin in new[] { "12345", "12a456", "１２３４５６" })
        {
            vm.PinInput = pin;
            await vm.SubmitPinCommand.ExecuteAsync(null);
            // Refused PINs are left in the box and the prompt stays; full-width digits count as
            // non-digits.
            Assert.Equal(pin, vm.PinInput);
            Assert.True(vm.ShowPinPrompt);
        }
        // Leaves time for any wrongly sent pin message to arrive before checking that none did.
        await Task.Delay(200);
        Assert.Empty(host.OfType("pin"));
        vm.Dispose();
    });

    [Fact]
    public Task EventFromAnEarlierConnection_IsDropped() => Ui.Run(async () =>
    {
        using var host = new FakeHost();
        var vm = await Connected(host);
        // OnNativeEvent is private, so reflection feeds it a disconnect tagged with another client
        // session, which must be ignored.
        var onEvent = typeof(RemoteSessionViewModel).GetMethod("OnNativeEvent", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using (var stale = JsonDocument.Parse("""{"type":"disconnected","reason":"closed","clientSessionId":"an-earlier-session"}"""))
            onEvent.Invoke(vm, [stale]);
        // The handler posts its work to the UI thread; run it before looking.
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.InputEnabled);
        Assert.Equal("Connected · video active", vm.ConnectionState);
        vm.Dispose();
    });

    [Fact]
    public Task SendTextDialog_DisablesSendWhileEmpty_AndShowsARefusal() => Ui.Run(() =>
    {
        var sent = new List<string>();
        var accepting = new SendTextWindow(text => { sent.Add(text); return true; });
        accepting.Show();
        Dispatcher.UIThread.RunJobs();
        var send = accepting.FindControl<Button>("SendButton")!;
        var box = accepting.FindControl<TextBox>("TextToSend")!;
        // Send starts disabled while the box is empty and enables once text is set and the UI jobs
        // have run.
        Assert.False(send.IsEnabled);
        box.Text = "hello";
        Dispatcher.UIThread.RunJobs();
        Assert.True(send.IsEnabled);
        send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["hello"], sent);
        // An accepted send hides the window.
        Assert.False(accepting.IsVisible);

        var refusing = new SendTextWindow(_ => false);
        refusing.Show();
        Dispatcher.UIThread.RunJobs();
        refusing.FindControl<TextBox>("TextToSend")!.Text = "hello";
        refusing.FindControl<Button>("SendButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A callback returning false shows the error and keeps the window open.
        Assert.True(refusing.FindControl<TextBlock>("SendError")!.IsVisible);
        Assert.True(refusing.IsVisible);
        refusing.Close();
        Dispatcher.UIThread.RunJobs();
    });

    [Fact]
    public Task Diagnostics_ShowsTheEnginesAnswer() => Ui.Run(() =>
    {
        var settings = new SettingsPageViewModel();
        settings.RunDiagnosticsCommand.Execute(null);
        using var answer = JsonDocument.Parse(settings.DiagnosticsText);
        Assert.True(answer.RootElement.GetProperty("ok").GetBoolean());
        // The engine's answer is ok with running false.
        Assert.Equal(JsonValueKind.False, answer.RootElement.GetProperty("result").GetProperty("running").ValueKind);
    });
}
