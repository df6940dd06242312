/*
 * Process entry point that chooses a mode from exact command-line argument shapes before any
 * window exists: host configuration, host service start, host update or elevated setup, each
 * returning an exit code. Any other arguments prune old downloads and start the Avalonia desktop
 * app. The elevated-setup mode reads a JSON payload file and sets a PIN through the service pipe.
 * It then gets a server challenge, has the service sign it, registers the device over HTTP and
 * passes the returned credentials back to the service. Failures in that mode are reported through
 * a sibling .err file rather than the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using BelvaDor.Models;
using BelvaDor.Services;

namespace BelvaDor;

internal static class Program
{
    // Elevated helper: runs the service-pipe admin work (set_pin, sign_registration,
    // complete_registration) without hosting the window. Exits 1 on failure with a
    // one-line reason in <payload>.err.
    [STAThread]
    public static int Main(string[] args)
    {
        // Activation only proceeds when the process runs from the setup directory for its own
        // version code. The trailing separator is trimmed and case is ignored for the comparison,
        // and any mismatch returns 2 without activating.
        if (args is [ "--configure-installed-host" ])
        {
            var expected = HostRelease.SetupDirectory(UpdateService.CurrentVersionCode);
            if (!string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), expected, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            try
            {
                // Main is synchronous, so the async activation is blocked on; any exception
                // becomes exit code 1 with its message on stderr.
                HostRelease.ActivateAsync(expected).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        // This branch needs Windows and an installed host; otherwise the argument matches no later
        // mode and falls through to the normal UI start.
        if (args is [ "--start-host-service" ] && OperatingSystem.IsWindows() && HostRelease.IsInstalled)
        {
            var startInfo = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "sc.exe"),
                "start BelvaDorHost") { UseShellExecute = false, CreateNoWindow = true, };
            using var process = Process.Start(startInfo);
            if (process is null)
                return 1;
            process.WaitForExit();
            // An sc.exe exit code of 1056 is reported as 0, and every other code, including 0
            // itself, is returned unchanged.
            return process.ExitCode == 1056 ? 0 : process.ExitCode;
        }

        // A revision that does not parse as a long skips this branch, so those arguments end up
        // launching the UI.
        if (args is ["--update-host", var updateRevisionText]
            && long.TryParse(updateRevisionText, out var requestedRevision))
        {
            try
            {
                HostRelease.InstallAsync(requestedRevision).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
        // Any arguments after the payload path are ignored.
        if (args is [ "--elevated-setup", var payloadPath, .. ])
        {
            return RunElevatedSetupAsync(payloadPath).GetAwaiter().GetResult();
        }

        try
        {
            // Pruning is best effort: IO and access errors are swallowed so a locked download
            // folder does not block startup, but other exception types still propagate.
            ReleaseStorage.PruneDownloads(
                ReleaseStorage.Downloads,
                UpdateService.CurrentVersionCode,
                DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    private static async Task<int> RunElevatedSetupAsync(string payloadPath)
    {
        // The error file name is derived from the payload path, so setup.json produces
        // setup.json.err.
        var errPath = payloadPath + ".err";
        try
        {
            var raw = await File.ReadAllTextAsync(payloadPath, Encoding.UTF8);
            try
            {
                // The payload is deleted right after reading. A failed delete is ignored here and
                // retried in the catch block only if a later step throws.
                File.Delete(payloadPath);
            }
            catch
            {
            }

            // A payload that deserializes to null is turned into an exception so it follows the
            // common .err path.
            var payload = JsonSerializer.Deserialize<ElevatedSetupPayload>(raw, AppJsonContext.Default.ElevatedSetupPayload)
                ?? throw new InvalidDataException("Invalid setup payload.");

            var pipe = new ServicePipeClient();
            // Every server call carries the payload's bearer token and times out after 15 seconds.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", payload.AccessToken);
            // Trailing slashes are trimmed so appended paths such as /v1/devices don't double up.
            // complete_registration still receives the untrimmed URL.
            var baseUrl = payload.ServerUrl.TrimEnd('/');

            var pinRequest = JsonSerializer.Serialize(
                new SetPinParams(payload.Pin),
                AppJsonContext.Default.SetPinParams);
            var pinResp = await pipe.CallSystemAsync("set_pin", pinRequest);
            // A forbidden reply while a host is installed triggers one reinstall via
            // InstallAsync(null) and a single retry. A second failure is thrown.
            if (pinResp is { Error: { Code: "forbidden" }} && HostRelease.IsInstalled)
            {
                await HostRelease.InstallAsync(null);
                pinResp = await pipe.CallSystemAsync("set_pin", pinRequest);
            }
            if (!pinResp.Ok)
                throw new InvalidOperationException(pinResp.Error?.Message ?? "set_pin failed");

            // The challenge request has no body. A non-success status throws with the numeric code
            // and response text, which end up in the .err file.
            using var chalResp = await http.PostAsync(baseUrl + "/v1/devices/challenge", null);
            var chalJson = await chalResp.Content.ReadAsStringAsync();
            if (!chalResp.IsSuccessStatusCode)
                throw new InvalidOperationException($"challenge HTTP {(int)chalResp.StatusCode}: {chalJson}");
            var chal = JsonSerializer.Deserialize<ChallengeResponse>(chalJson, AppJsonContext.Default.ChallengeResponse)
                ?? throw new InvalidOperationException("Empty challenge response.");

            // The service signs the server nonce together with the user subject and the fixed role
            // "host", and the same nonce is sent back at registration.
            var signReq = JsonSerializer.Serialize(
                new SignRegistrationParams(chal.Nonce, payload.UserSub, "host"),
                AppJsonContext.Default.SignRegistrationParams);
            var signResp = await pipe.CallSystemAsync("sign_registration", signReq);
            if (!signResp.Ok || signResp.Result is not { } signResult)
                throw new InvalidOperationException(signResp.Error?.Message ?? "sign_registration failed");
            // GetProperty throws if either field is missing, which lands in the catch block like
            // any other failure.
            var pub = signResult.GetProperty("publicKey").GetString()!;
            var sig = signResult.GetProperty("signature").GetString()!;

            var regReq = JsonSerializer.Serialize(
                new RegisterDeviceRequest(payload.HostName, "host", pub, chal.Nonce, sig),
                AppJsonContext.Default.RegisterDeviceRequest);
            using var regResp = await http.PostAsync(
                baseUrl + "/v1/devices",
                new StringContent(regReq, Encoding.UTF8, "application/json"));
            var regJson = await regResp.Content.ReadAsStringAsync();
            if (!regResp.IsSuccessStatusCode)
                throw new InvalidOperationException($"register HTTP {(int)regResp.StatusCode}: {regJson}");
            var reg = JsonSerializer.Deserialize<RegisterDeviceResponse>(regJson, AppJsonContext.Default.RegisterDeviceResponse)
                ?? throw new InvalidOperationException("Empty register response.");

            // This final step hands the server-issued device id, name, token and roster key to the
            // service, so a failure here occurs after the server has already accepted the
            // registration.
            var completeReq = JsonSerializer.Serialize(
                new CompleteRegistrationParams(
                    payload.ServerUrl,
                    reg.Device.Id,
                    payload.UserSub,
                    reg.Device.Name,
                    reg.DeviceToken,
                    reg.RosterKey,
                    reg.RosterKeyId),
                AppJsonContext.Default.CompleteRegistrationParams);
            var completeResp = await pipe.CallSystemAsync("complete_registration", completeReq);
            if (!completeResp.Ok)
                throw new InvalidOperationException(completeResp.Error?.Message ?? "complete_registration failed");

            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // The payload is removed again in case the early delete failed. All cleanup errors
                // are ignored so the method still returns 1.
                File.Delete(payloadPath);
            }
            catch
            {
            }

            try
            {
                await File.WriteAllTextAsync(errPath, ex.Message, Encoding.UTF8);
            }
            catch
            {
            }

            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Main uses this builder for the UI path, adding the Lumen extension from Lumen.UI after
        // platform detection and sending logs to trace output.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseLumen()
            .LogToTrace();
    }
}
