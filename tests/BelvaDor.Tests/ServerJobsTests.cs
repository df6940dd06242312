/*
 * Runs the app's view models, and once Program.Main, against the shared FakeServer. Where the
 * local service is needed, a FakePipeService answers on the production pipe name using a Host
 * object's handler. Most tests start with SignedIn, which makes sure the server exists and then
 * signs in through the devices page only if the shared AppServices.Sso session is not already
 * signed in. The server's Devices and Requests lists and the SSO session live on across tests, so
 * tests count requests against a snapshot or reset the device list before checking it. The
 * elevated setup tests write a payload file, call Main, and check the exit code and which files
 * remain.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelvaDor.Models;
using BelvaDor.Services;
using BelvaDor.ViewModels;
using BelvaDor.Views;
using Lumen.UI.Controls;
using Xunit;

namespace BelvaDor.Tests;

/// <summary>The jobs that reach the server, through the view models as the program joins them.</summary>
public class ServerJobsTests
{
    private static async Task<DevicesPageViewModel> SignedIn()
    {
        // Reading Instance first makes sure the server object exists before any view model sends
        // it a request.
        _ = FakeServer.Instance;
        var vm = new DevicesPageViewModel();
        // An earlier test may have left the shared session signed in, so the browser flow runs
        // only when needed; the message argument puts the status line in the failure output.
        if (!vm.IsSignedIn)
            await vm.SignInCommand.ExecuteAsync(null);
        Assert.True(vm.IsSignedIn, vm.StatusMessage);
        return vm;
    }

    /// <summary>A host service on the pipe that signs, stores the registration and the PIN.</summary>
    private sealed class Host
    {
        /// <summary>
        /// Both fields stay null until the matching pipe call sets them, and status reports
        /// registered and pinSet from whether they are null.
        /// </summary>
        public string? DeviceId;
        public string? Pin;

        /// <summary>
        /// sign_registration echoes the caller's nonce after "signed:", so the signature is tied to
        /// the nonce that was sent. The methods that read parameters assume they are present. Any
        /// other method gets an unknown_method error that names it.
        /// </summary>
        public JsonNode Handle(string method, JsonElement? p) => method switch
        {
            "status" => FakePipeService.Ok(new JsonObject { ["registered"] = DeviceId is not null, ["deviceId"] = DeviceId, ["pinSet"] = Pin is not null }),
            "sign_registration" => FakePipeService.Ok(new JsonObject { ["publicKey"] = "host-key", ["signature"] = "signed:" + p!.Value.GetProperty("nonce").GetString() }),
            "complete_registration" => Set(ref DeviceId, p!.Value.GetProperty("deviceId").GetString()),
            "set_pin" => Set(ref Pin, p!.Value.GetProperty("pin").GetString()),
            _ => FakePipeService.Error("unknown_method", method),
        };

        /// <summary>
        /// Writing through ref lets one helper serve both DeviceId and Pin; it always answers with
        /// a bare Ok.
        /// </summary>
        private static JsonNode Set(ref string? field, string? value)
        {
            field = value;
            return FakePipeService.Ok();
        }
    }

    [Fact]
    public async Task SignIn_ThroughTheBrowser_ShowsTheAccount()
    {
        // Signing out first forces the full browser flow. The snapshot is taken because Requests
        // keeps growing across tests, so only the new token posts are counted.
        await AppServices.Sso.SignOutAsync();
        var tokenPosts = FakeServer.Instance.Requests.Count(r => r == "POST /oauth/token");
        var vm = await SignedIn();
        Assert.Equal("Signed in as Ada Lovelace", vm.UserDisplayName);
        // The first token request is answered with a DPoP nonce, the second carries it.
        Assert.Equal(tokenPosts + 2, FakeServer.Instance.Requests.Count(r => r == "POST /oauth/token"));
    }

    [Fact]
    public async Task Devices_RefreshSearchRemove_AndSignOut()
    {
        await SignedIn();
        var server = FakeServer.Instance;
        // The device list is reset, under a lock on the server object, to exactly two hosts: one
        // online and one offline. The expected status line counts these as "2 device(s), 1
        // online."
        lock (server)
        {
            server.Devices.Clear();
            server.Devices.Add(new JsonObject { ["id"] = "dev-a", ["name"] = "Office PC", ["kind"] = "host", ["publicKey"] = "k1", ["online"] = true });
            server.Devices.Add(new JsonObject { ["id"] = "dev-b", ["name"] = "Laptop", ["kind"] = "host", ["publicKey"] = "k2", ["online"] = false });
        }
        var vm = new DevicesPageViewModel();
        // The new view model loads its devices without being awaited here, so Ui.Until polls until
        // the status line appears.
        await Ui.Until(() => vm.StatusMessage == "2 device(s), 1 online.");

        // The search ignores case, so "LAP" finds "Laptop", and it also matches ids, so "dev-a"
        // finds "Office PC". Clearing the search afterwards restores the full list so First can
        // find dev-b.
        vm.DeviceSearch = "LAP";
        Assert.Equal(["Laptop"], vm.VisibleDevices.Select(d => d.Name));
        vm.DeviceSearch = "dev-a";
        Assert.Equal(["Office PC"], vm.VisibleDevices.Select(d => d.Name));
        vm.DeviceSearch = "zzz";
        Assert.True(vm.NoSearchResults);
        vm.DeviceSearch = "";

        // Removing dev-b updates both the visible list and the server's own list, which must be
        // left with one entry.
        await vm.RemoveDeviceCommand.ExecuteAsync(vm.VisibleDevices.First(d => d.Id == "dev-b"));
        Assert.Equal("Removed Laptop.", vm.StatusMessage);
        Assert.Equal(["dev-a"], vm.VisibleDevices.Select(d => d.Id));
        Assert.Single(server.Devices);

        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.False(vm.IsSignedIn);
        Assert.False(vm.HasDevices);
        Assert.Equal("Signed out.", vm.StatusMessage);
    }

    [Fact]
    public async Task ServerUrl_FromSettings_IsWhereTheDevicesComeFrom()
    {
        // The URL is set on a separate settings view model, yet the devices page uses it, so the
        // setting is shared. Port 9 on loopback makes the refresh fail. The finally block restores
        // FakeServer.Url even if the assertion fails, so later tests still reach the server.
        var devices = await SignedIn();
        var settings = new SettingsPageViewModel();
        try
        {
            settings.ServerUrl = "http://127.0.0.1:9";
            await devices.RefreshCommand.ExecuteAsync(null);
            Assert.StartsWith("Failed to load devices. Select Refresh to retry.", devices.StatusMessage);
        }
        finally
        {
            settings.ServerUrl = FakeServer.Url;
        }
        await devices.RefreshCommand.ExecuteAsync(null);
        Assert.Contains("device", devices.StatusMessage);
        Assert.DoesNotContain("Failed", devices.StatusMessage);
    }

    [Fact]
    public async Task EnableHost_RegistersWithTheServer_AndSavesThePin()
    {
        await SignedIn();
        var host = new Host();
        // await using disposes the pipe service when the test ends, which frees the production
        // pipe name for the next test.
        await using var service = new FakePipeService(ServicePipeClient.ProdPipeName, host.Handle);
        var vm = new HostPageViewModel();
        // The command is issued only after the page has seen the service running and finished its
        // startup work.
        await Ui.Until(() => vm.ServiceRunning && !vm.IsBusy);
        // The padded name is expected on the server trimmed to "office-pc", and the PIN box must
        // be empty after success.
        vm.HostName = " office-pc ";
        vm.Pin = "246810";
        await vm.EnableHostAndSetPinCommand.ExecuteAsync(null);

        // The server record is found by the id the host received through complete_registration.
        // Its public key "host-key" comes from the sign_registration reply, so all three pipe
        // calls and the server call are linked.
        var device = FakeServer.Instance.Devices.Single(d => (string?)d["id"] == host.DeviceId);
        Assert.Equal(("office-pc", "host", "host-key"), ((string?)device["name"], (string?)device["kind"], (string?)device["publicKey"]));
        Assert.Equal("246810", host.Pin);
        Assert.Equal("", vm.Pin);
        Assert.Equal($"Host active ({host.DeviceId}).", vm.StatusMessage);
    }

    [Fact]
    public async Task ElevatedSetup_RegistersFromThePayload_AndDeletesIt()
    {
        await SignedIn();
        var host = new Host();
        await using var service = new FakePipeService(ServicePipeClient.ProdPipeName, host.Handle);
        var payload = Path.GetTempFileName();
        // The payload carries the current session's access token, so the process started with
        // --elevated-setup acts as this user; the URL's trailing "/" must still work.
        var token = await AppServices.Sso.GetValidAccessTokenAsync();
        await File.WriteAllTextAsync(payload, JsonSerializer.Serialize(
            new ElevatedSetupPayload(FakeServer.Url + "/", token!, "user-1", "second-pc", "13572468"), AppJsonContext.Default.ElevatedSetupPayload));

        // Main runs in-process. Exit code 0, with both the payload and its .err file gone, means
        // success cleans up after itself.
        Assert.Equal(0, Program.Main(["--elevated-setup", payload]));
        Assert.False(File.Exists(payload));
        Assert.False(File.Exists(payload + ".err"));
        Assert.Equal("13572468", host.Pin);
        Assert.Contains(FakeServer.Instance.Devices, d => (string?)d["id"] == host.DeviceId && (string?)d["name"] == "second-pc");
    }

    [Fact]
    public async Task ElevatedSetup_Failure_ExitsOne_WithTheReasonBesideThePayload()
    {
        // This test does not sign in, and the payload token "not-a-token" makes the server's
        // challenge answer 401. Main returns 1, still deletes the payload, and writes the reason
        // into payload + ".err".
        await using var service = new FakePipeService(ServicePipeClient.ProdPipeName, new Host().Handle);
        var payload = Path.GetTempFileName();
        await File.WriteAllTextAsync(payload, JsonSerializer.Serialize(
            new ElevatedSetupPayload(FakeServer.Url, "not-a-token", "user-1", "pc", "13572468"), AppJsonContext.Default.ElevatedSetupPayload));
        _ = FakeServer.Instance;

        Assert.Equal(1, Program.Main(["--elevated-setup", payload]));
        Assert.False(File.Exists(payload));
        Assert.StartsWith("challenge HTTP 401", await File.ReadAllTextAsync(payload + ".err"));
    }

    [Fact]
    public async Task ConnectToARegisteredHost_AsksForThePin_ThenEndsInThePlatformMessage()
    {
        await SignedIn();
        // The session is built straight from a DeviceItem. Connecting with window handle 0 brings
        // up the PIN prompt. After the PIN is sent, the session ends in "Could not connect", the
        // banner shows the default PlatformNotSupportedException message, and Reconnect stays
        // available.
        var vm = new RemoteSessionViewModel(new DeviceItem("dev-a", "Office PC", "host", "k1", true));
        await vm.AttachHwndAndConnectAsync(0);
        Assert.True(vm.ShowPinPrompt);
        vm.PinInput = "123456";
        await vm.SubmitPinCommand.ExecuteAsync(null);
        Assert.Equal("Could not connect", vm.ConnectionState);
        Assert.Equal(new PlatformNotSupportedException().Message, vm.BannerMessage);
        Assert.True(vm.CanReconnect);
        vm.Dispose();
    }

    [Fact]
    public async Task SupportCodes_GenerateAndRedeem()
    {
        await SignedIn();
        var vm = new SupportPageViewModel();
        await vm.GenerateCodeCommand.ExecuteAsync(null);
        Assert.Matches("^[0-9]{12}$", vm.GeneratedCode);

        // The code is entered again with a space and a hyphen, for example "123456789012" as "1234
        // 5678-9012", so redeem must remove separators before checking and sending it.
        vm.EnterCode = $"{vm.GeneratedCode[..4]} {vm.GeneratedCode[4..8]}-{vm.GeneratedCode[8..]}";
        await vm.RedeemCodeCommand.ExecuteAsync(null);
        Assert.Matches(@"^Connected to support session session-\d+ \(Ada Lovelace\)\. Waiting for host confirmation\.\.\.$", vm.StatusMessage);

        // An all-zero code passes the twelve-digit check, but the server answers 404, and that
        // code appears in the status line.
        vm.EnterCode = "0000 0000 0000";
        await vm.RedeemCodeCommand.ExecuteAsync(null);
        Assert.StartsWith("Redeem failed:", vm.StatusMessage);
        Assert.Contains("404", vm.StatusMessage);

        // "12345" has five digits and "1234 5678 9012 3" has thirteen. Both are rejected locally,
        // so the request count must stay the same.
        var requests = FakeServer.Instance.Requests.Count;
        foreach (var code in new[] { "12345", "1234 5678 9012 3" })
        {
            vm.EnterCode = code;
            await vm.RedeemCodeCommand.ExecuteAsync(null);
            Assert.Equal("Support code must be 12 digits.", vm.StatusMessage);
        }
        Assert.Equal(requests, FakeServer.Instance.Requests.Count);
    }

    [Fact]
    public Task ThisPcSignIn_MovesToDevices_AndSignsIn() => Ui.Run(async () =>
    {
        // Signing out first makes the host page show its sign-in button.
        await AppServices.Sso.SignOutAsync();
        _ = FakeServer.Instance;
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        var shell = Ui.Find<AppShell>(window).Single();
        Assert.True(shell.Navigate("devices"));
        // The "This PC" sidebar button is found by its nav class and caption. Raising Click runs
        // the same handler a real click would.
        Ui.Find<Button>(window).Single(b => b.Classes.Contains("nav") && (string?)b.Content == OnboardingText.ThisPc)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var hostPage = Assert.IsType<HostPage>(shell.CurrentPage);
        Button? signIn = null;
        // The sign-in button appears later, so WaitFor polls, and the assignment inside the lambda
        // keeps the button once it is found.
        Assert.True(await Ui.WaitFor(() => (signIn = Ui.Find<Button>(hostPage).SingleOrDefault(b => (string?)b.Content == OnboardingText.SignIn)) is not null));
        signIn!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Pressing sign-in on the host page moves the shell to the devices page, where sign-in
        // finishes; a larger limit is passed to WaitFor for the browser round trip.
        var devices = Assert.IsType<DevicesPage>(shell.CurrentPage);
        var vm = (DevicesPageViewModel)devices.DataContext!;
        Assert.True(await Ui.WaitFor(() => vm.IsSignedIn && !vm.IsBusy, 10000), vm.StatusMessage);
        Assert.Equal("Signed in as Ada Lovelace", vm.UserDisplayName);
        window.Close();
    });

    [Fact]
    public async Task DownloadInBrowser_FetchesTheLatestPackageFromTheMirror()
    {
        _ = FakeServer.Instance;
        // The package for build 0.1.5 is saved into Downloads under HOME. The command returns
        // before the download ends, so the test waits until the file reaches the full package
        // length, then compares the bytes.
        var saved = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "belvador-0.1.5-windows-x64.zip");
        new SettingsPageViewModel().OpenBrowserDownloadCommand.Execute(null);
        await Ui.Until(() => File.Exists(saved) && new FileInfo(saved).Length == FakeServer.Package.Length);
        Assert.Equal(FakeServer.Package, await File.ReadAllBytesAsync(saved));
    }
}
