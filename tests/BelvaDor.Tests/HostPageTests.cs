/*
 * Tests the host page view model against a pipe server that answers as the host service would,
 * with HostState holding what status reports and what the commands change. Each test first waits
 * until the view model has loaded status and is no longer busy, then acts through its commands and
 * checks both the view model and HostState.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvaDor.Services;
using BelvaDor.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaDor.Tests;

public class HostPageTests
{
    /// <summary>The host service as the page reads it, with state the commands change.</summary>
    private sealed class HostState
    {
        public bool Registered = true;
        public bool LanDirect;
        public bool Refuse;
        public string EtState = "running";

        /// <summary>
        /// Status is built from the current fields on every call, so a change to EtState or
        /// Registered shows in the next poll. Unknown methods get unknown_method.
        /// </summary>
        public JsonNode Handle(string method, JsonElement? parameters)
        {
            switch (method)
            {
                case "status":
                    return FakePipeService.Ok(new JsonObject
                    {
                        ["registered"] = Registered, ["pinSet"] = true, ["lanDirect"] = LanDirect, ["callerIsAdmin"] = false,
                        ["deviceId"] = Registered ? "dev-1" : null, ["name"] = "office-pc", ["publicKey"] = "key", ["userSub"] = null, ["serverUrl"] = null,
                        ["live"] = new JsonObject
                        {
                            ["agent"] = "running",
                            ["network"] = new JsonObject { ["et"] = new JsonObject { ["state"] = EtState }, ["signal"] = new JsonObject { ["state"] = "connected" } },
                        },
                    });
                // Placed above the normal cases because the first matching case wins; with Refuse
                // set, both commands get this error and change nothing.
                case "set_lan_direct" or "unregister" when Refuse:
                    return FakePipeService.Error("internal", "Refused by the service.");
                case "set_lan_direct":
                    LanDirect = parameters!.Value.GetProperty("enabled").GetBoolean();
                    return FakePipeService.Ok();
                case "unregister":
                    Registered = false;
                    return FakePipeService.Ok();
                default:
                    return FakePipeService.Error("unknown_method", "Unknown method: " + method);
            }
        }
    }

    [Fact]
    public async Task Status_ShowsTheServiceAndLiveCards_PollingFollowsIt_AndReportsItGone()
    {
        var host = new HostState();
        // Not a using declaration, because the test disposes it midway to make the service vanish.
        var service = new FakePipeService(ServicePipeClient.ProdPipeName, host.Handle);
        var vm = new HostPageViewModel();
        await Ui.Until(() => vm.ServiceRunning && !vm.IsBusy);
        Assert.Equal("Host active (dev-1).", vm.StatusMessage);
        Assert.Equal(("running", "connected", "running"), (vm.EtStatus, vm.SignalStatus, vm.AgentStatus));
        Assert.Equal("office-pc", vm.HostName);

        using var polling = new CancellationTokenSource();
        // Polls in the background while the host state changes, then is cancelled and awaited at
        // the end so the task finishes within the test.
        var poll = vm.PollNetworkAsync(polling.Token);
        host.EtState = "stopped";
        await Ui.Until(() => vm.EtStatus == "stopped");

        // Once the pipe closes, polling marks every live card unavailable, and a manual refresh
        // then reports the connection error.
        await service.DisposeAsync();
        await Ui.Until(() => vm.EtStatus == "unavailable", 15);
        Assert.Equal(("unavailable", "unavailable"), (vm.SignalStatus, vm.AgentStatus));
        await vm.RefreshStatusCommand.ExecuteAsync(null);
        Assert.False(vm.ServiceRunning);
        Assert.Equal("Host service unreachable: Host service is not running.", vm.StatusMessage);
        polling.Cancel();
        await poll;
    }

    [Fact]
    public async Task LanDirectToggle_And_Unregister_ReachTheService_AndShowItsRefusal()
    {
        var host = new HostState();
        await using var service = new FakePipeService(ServicePipeClient.ProdPipeName, host.Handle);
        var vm = new HostPageViewModel();
        await Ui.Until(() => vm.ServiceRunning && !vm.IsBusy);

        // The command sends the value already set on the view model, as host.LanDirect then shows.
        vm.LanDirect = true;
        await vm.ToggleLanDirectCommand.ExecuteAsync(null);
        Assert.True(host.LanDirect);
        Assert.True(vm.LanDirect);
        vm.LanDirect = false;
        await vm.ToggleLanDirectCommand.ExecuteAsync(null);
        Assert.False(host.LanDirect);

        host.Refuse = true;
        vm.LanDirect = true;
        await vm.ToggleLanDirectCommand.ExecuteAsync(null);
        // On refusal the toggle is put back to its previous value and the service's message is
        // shown.
        Assert.False(vm.LanDirect);
        Assert.Equal("Refused by the service.", vm.StatusMessage);
        // Cleared so the next assertion proves the refused unregister set the message itself.
        vm.StatusMessage = "";
        await vm.UnregisterCommand.ExecuteAsync(null);
        Assert.True(vm.IsRegistered);
        Assert.Equal("Refused by the service.", vm.StatusMessage);
        host.Refuse = false;

        await vm.UnregisterCommand.ExecuteAsync(null);
        Assert.False(host.Registered);
        Assert.False(vm.IsRegistered);
        Assert.Equal("The host service is running. Set a PIN to enable remote access.", vm.StatusMessage);
    }

    [Fact]
    public async Task FailedStatus_MarksTheServiceDown_WithItsMessage()
    {
        await using var service = new FakePipeService(ServicePipeClient.ProdPipeName, (_, _) => FakePipeService.Error("internal", "Service state is corrupt."));
        var vm = new HostPageViewModel();
        await Ui.Until(() => !vm.IsBusy && vm.StatusMessage == "Service state is corrupt.");
        Assert.False(vm.ServiceRunning);
    }

    [Fact]
    public async Task PinRule_RefusesBadPinsBeforeAnyCall()
    {
        await using var service = new FakePipeService(ServicePipeClient.ProdPipeName, new HostState().Handle);
        var vm = new HostPageViewModel();
        await Ui.Until(() => vm.ServiceRunning && !vm.IsBusy);
        // Counted after the initial load, so any call caused by a bad PIN would raise the count.
        var calls = service.Methods.Count;
        // Five digits, thirteen digits, and six full-width digits. The last has the right length
        // but is refused, so only ASCII digits count.
        foreach (var pin in new[] { "12345", "1234567890123", "１２３４５６" })
        {
            vm.Pin = pin;
            await vm.EnableHostAndSetPinCommand.ExecuteAsync(null);
            Assert.Equal("PIN must be 6 to 12 digits.", vm.StatusMessage);
        }
        Assert.Equal(calls, service.Methods.Count);
    }

    [Fact]
    public async Task PipeClient_FallsBackToTheDevPipe_AndSaysWhenNeitherAnswers()
    {
        var client = new ServicePipeClient();
        // No pipe is served yet, so both the production and the development pipe names fail and
        // the call reports the service as not running.
        var error = await Assert.ThrowsAsync<IOException>(() => client.CallAsync("status"));
        Assert.Equal("Host service is not running.", error.Message);

        // The handler echoes the method name, showing the reply came from the development pipe.
        await using var dev = new FakePipeService(ServicePipeClient.DevPipeName, (method, _) => FakePipeService.Ok(new JsonObject { ["method"] = method }));
        var response = await client.CallAsync("status");
        Assert.True(response.Ok);
        Assert.Equal("status", response.Result!.Value.GetProperty("method").GetString());
    }
}
