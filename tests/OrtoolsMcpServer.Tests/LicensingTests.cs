/*
 * Starts the built server as a child process and checks that it refuses to serve without a license
 * key or when the license service turns the key down. It also calls LicenseCacheService.IsValid
 * directly and drives KeygenClient against the fixture's StubUrl endpoint and against an
 * unreachable address. All tests share the "server" collection fixture, so they run one after
 * another with one server. That serial order matters because one test rewrites the process-wide
 * KEYGEN_API_URL variable and then restores it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using OrtoolsMcpServer.Licensing;

namespace OrtoolsMcpServer.Tests;

[Collection("server")]
public class LicensingTests(ServerFixture server)
{
    /// <summary>
    /// Runs the compiled Program assembly through the dotnet host and waits for it to exit on its
    /// own. It returns the exit code plus everything written to stdout and stderr, and the given
    /// variables are layered over a copy of this process's environment.
    /// </summary>
    private static async Task<(int ExitCode, string Output, string Errors)> StartServerAsync(Dictionary<string, string?> environment)
    {
        var start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Drops any inherited license key, so the only key the child sees is one a test passes in.
        start.Environment.Remove("ORTOOLS_LICENSE_KEY");
        foreach (var (name, value) in environment)
        {
            start.Environment[name] = value;
        }
        using var process = Process.Start(start)!;
        // Closes stdin at once, so a server reading requests from its input gets end-of-stream
        // instead of waiting for a client.
        process.StandardInput.Close();
        // Both reads start before the wait, so a child that fills one pipe's buffer cannot block
        // while nothing drains it.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // If the child has not exited within 60 seconds, WaitForExitAsync throws
        // OperationCanceledException and the test fails instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await errors);
    }

    [Fact]
    public async Task ServerWithoutKeyExitsWithoutServing()
    {
        var (exitCode, output, errors) = await StartServerAsync(new());

        Assert.NotEqual(0, exitCode);
        Assert.Contains("No license key provided", errors);
        // Empty stdout shows that the server wrote no protocol output before giving up.
        Assert.Equal("", output);
    }

    [Fact]
    public async Task ServerWithKeyEndsWithTheStandInsRefusal()
    {
        // The key is present, so the server gets as far as asking the endpoint at StubUrl, which
        // answers that the license is not found.
        var (exitCode, output, errors) = await StartServerAsync(new()
        {
            ["ORTOOLS_LICENSE_KEY"] = "TEST-KEY-0001",
            ["KEYGEN_API_URL"] = server.StubUrl,
            ["KEYGEN_ACCOUNT"] = "local"
        });

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Fatal license error: License not found", errors);
        Assert.Equal("", output);
    }

    [Fact]
    public void CacheEntryIsValidOnlyWhileUnexpiredAndWithinTheGracePeriod()
    {
        var now = DateTime.UtcNow;
        CachedLicense Entry(DateTime validUntil, DateTime validated, DateTime heartbeat) => new()
        {
            LicenseKey = "TEST-KEY-0001", Fingerprint = "abcdef0123456789",
            ValidUntil = validUntil, LastValidated = validated, LastHeartbeat = heartbeat
        };

        // The cases are null, a current entry, one that expired a minute ago, and one whose
        // validation and heartbeat are both 49 hours old. All except the current entry are
        // rejected.
        Assert.False(LicenseCacheService.IsValid(null, now));
        Assert.True(LicenseCacheService.IsValid(Entry(now.AddDays(10), now.AddHours(-1), now.AddHours(-1)), now));
        Assert.False(LicenseCacheService.IsValid(Entry(now.AddMinutes(-1), now.AddHours(-1), now.AddHours(-1)), now));
        Assert.False(LicenseCacheService.IsValid(Entry(now.AddDays(10), now.AddHours(-49), now.AddHours(-49)), now));
        // A recent heartbeat keeps an old validation alive.
        Assert.True(LicenseCacheService.IsValid(Entry(now.AddDays(10), now.AddDays(-5), now.AddHours(-2)), now));
        // Only ValidUntil and LastValidated are set here; the key, fingerprint and heartbeat stay
        // at their defaults, and the entry is rejected although both set dates are current.
        Assert.False(LicenseCacheService.IsValid(new CachedLicense { ValidUntil = now.AddDays(10), LastValidated = now }, now));
    }

    [Fact]
    public async Task KeygenClientReadsRefusalsAsRefusals()
    {
        // This client comes from the fixture's container, so it talks to StubUrl, whose answers
        // for this key are all refusals.
        var client = server.Services.GetRequiredService<KeygenClient>();
        var fingerprint = new FingerprintService().GetFingerprint();

        var validation = await client.ValidateLicenseAsync("TEST-KEY-0001", fingerprint);
        Assert.False(validation.Meta!.Valid);
        Assert.Equal("NOT_FOUND", validation.Meta.Code);
        Assert.Null(validation.Data);

        var activation = await client.ActivateDeviceAsync("lic-1", "TEST-KEY-0001", fingerprint);
        Assert.Null(activation.Data);
        Assert.Contains("Forbidden", activation.Errors!.Single().Detail);
        Assert.False(await client.SendHeartbeatAsync("machine-1", "TEST-KEY-0001"));
        Assert.Null((await client.LookupLicenseAsync("TEST-KEY-0001")).Data);
        Assert.Null(await client.GetMachineIdAsync("TEST-KEY-0001", fingerprint));
    }

    [Fact]
    public async Task KeygenClientTurnsAnHttpFailureIntoHttpError()
    {
        // Port 9 on loopback is used as the API address so the HTTP call itself fails.
        Environment.SetEnvironmentVariable("KEYGEN_API_URL", "http://127.0.0.1:9");
        try
        {
            // A new KeygenClient is built after the variable changes, rather than reusing the one
            // the container already holds.
            var client = ActivatorUtilities.CreateInstance<KeygenClient>(server.Services);
            var validation = await client.ValidateLicenseAsync("TEST-KEY-0001", new FingerprintService().GetFingerprint());
            Assert.False(validation.Meta!.Valid);
            Assert.Equal("HTTP_ERROR", validation.Meta.Code);
        }
        finally
        {
            // Restores the fixture URL even when an assertion fails, so later tests in the
            // collection reach the endpoint again.
            Environment.SetEnvironmentVariable("KEYGEN_API_URL", server.StubUrl);
        }
    }

    [Fact]
    public async Task FingerprintIsStableAcrossCallsAndStarts()
    {
        var first = await server.CallAsync("about", new() { ["action"] = "get_hardware_fingerprint" });
        var second = await server.CallAsync("about", new() { ["action"] = "get_hardware_fingerprint" });
        var fingerprint = new FingerprintService().GetFingerprint();

        Assert.Equal(first, second);
        // 64 lowercase hex characters; the same value must also appear in the server's own answer,
        // so the server and this test process compute identical fingerprints.
        Assert.Matches("^[0-9a-f]{64}$", fingerprint);
        Assert.Contains($"Full Fingerprint: {fingerprint}", first);
    }
}
