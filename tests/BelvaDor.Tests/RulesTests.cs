/*
 * Checks pure rules: choosing between a full installer and a delta update, writing and reading
 * pipe-protocol lines, and mapping physical keys to USB HID usage codes.
 */
using System.Text.Json;
using Avalonia.Input;
using BelvaDor.Models;
using BelvaDor.Services;
using Xunit;

namespace BelvaDor.Tests;

public class RulesTests
{
    /// <summary>
    /// The version is 0.1.{code} and the file name embeds code and platform. Build code and size
    /// are what the installer rule compares.
    /// </summary>
    private static RelhubManifest Manifest(long code, long size, string platform = "windows-x64-setup") =>
        new("belvador", platform, "stable", code, $"0.1.{code}", 1, size, new string('a', 64), $"belvador-0.1.{code}-{platform}.exe", "sig");

    [Fact]
    public void ChooseInstaller_PrefersASmallerDeltaForTheSameBuild_KeepingTheFullOneAsFallback()
    {
        // The second argument is the mandatory flag: true on the full result, false on the delta.
        var full = new UpdateCheckResult(true, true, Manifest(5, 100), "full");
        var delta = new UpdateCheckResult(true, false, Manifest(5, 40, "windows-x64-setup-1"), "delta");

        var chosen = UpdateService.ChooseInstaller(full, delta);
        Assert.Same(delta.Manifest, chosen.Manifest);
        // The chosen delta takes the full result's mandatory flag and keeps the full manifest as
        // its fallback.
        Assert.True(chosen.Mandatory);
        Assert.Same(full.Manifest, chosen.FullInstallerFallback);

        // The full result stands when there is no delta, or the delta is for another build (6), is
        // not smaller (100 against 100), or offers no update. An up-to-date full result is
        // returned as is.
        Assert.Same(full, UpdateService.ChooseInstaller(full, null));
        Assert.Same(full, UpdateService.ChooseInstaller(full, delta with { Manifest = Manifest(6, 40) }));
        Assert.Same(full, UpdateService.ChooseInstaller(full, delta with { Manifest = Manifest(5, 100) }));
        Assert.Same(full, UpdateService.ChooseInstaller(full, delta with { UpdateAvailable = false }));
        var upToDate = full with { UpdateAvailable = false };
        Assert.Same(upToDate, UpdateService.ChooseInstaller(upToDate, delta));
    }

    [Fact]
    public void BuildRequestLine_WritesOneLine_AndLeavesOutBlankParams()
    {
        Assert.Equal("{\"id\":7,\"method\":\"status\"}", ServicePipeClient.BuildRequestLine(7, "status"));
        // Whitespace-only params are treated as absent.
        Assert.Equal("{\"id\":7,\"method\":\"status\"}", ServicePipeClient.BuildRequestLine(7, "status", "  \n"));
        // Params are re-serialized compactly, so the line holds no newline.
        Assert.Equal("{\"id\":8,\"method\":\"set_pin\",\"params\":{\"pin\":\"123456\"}}",
            ServicePipeClient.BuildRequestLine(8, "set_pin", "{\n  \"pin\" : \"123456\"\n}"));
        // Malformed params throw instead of being sent.
        Assert.ThrowsAny<JsonException>(() => ServicePipeClient.BuildRequestLine(9, "set_pin", "{pin"));
    }

    [Fact]
    public void ParseResponseLine_ReadsResultAndError_RefusesNull()
    {
        var ok = ServicePipeClient.ParseResponseLine("{\"id\":1,\"ok\":true,\"result\":{\"registered\":true}}");
        Assert.True(ok.Ok);
        Assert.True(ok.Result!.Value.GetProperty("registered").GetBoolean());

        var failed = ServicePipeClient.ParseResponseLine("{\"id\":2,\"ok\":false,\"error\":{\"code\":\"forbidden\",\"message\":\"Administrator required.\"}}");
        Assert.False(failed.Ok);
        Assert.Null(failed.Result);
        Assert.Equal(("forbidden", "Administrator required."), (failed.Error!.Code, failed.Error.Message));

        // A literal null response is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ServicePipeClient.ParseResponseLine("null"));
    }

    /// <summary>
    /// USB HID keyboard usages: A to Z are 4 to 29, digits 1 to 9 then 0 are 30 to 39, Enter 40, F1
    /// to F12 58 to 69, Up arrow 82, right GUI 231; a key with no mapping gives 0.
    /// </summary>
    [Theory]
    [InlineData(PhysicalKey.A, 4u)]
    [InlineData(PhysicalKey.Z, 29u)]
    [InlineData(PhysicalKey.Digit1, 30u)]
    [InlineData(PhysicalKey.Digit9, 38u)]
    [InlineData(PhysicalKey.Digit0, 39u)]
    [InlineData(PhysicalKey.Enter, 40u)]
    [InlineData(PhysicalKey.F1, 58u)]
    [InlineData(PhysicalKey.F12, 69u)]
    [InlineData(PhysicalKey.ArrowUp, 82u)]
    [InlineData(PhysicalKey.MetaRight, 231u)]
    [InlineData(PhysicalKey.NumLock, 0u)]
    public void HidUsage_MapsKeysToUsbUsages(PhysicalKey key, uint usage) =>
        Assert.Equal(usage, RemoteKeyboard.HidUsage(key));
}
