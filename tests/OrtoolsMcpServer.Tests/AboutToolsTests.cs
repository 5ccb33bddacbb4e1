namespace OrtoolsMcpServer.Tests;

[Collection("server")]
public class AboutToolsTests(ServerFixture server)
{
    private Task<string> About(string action, string? paramsJson = null) =>
        server.CallAsync("about", new() { ["action"] = action, ["paramsJson"] = paramsJson });

    [Fact]
    public async Task InfoShowsVersionThreadingAndCapabilities()
    {
        var info = await About("info");

        Assert.Contains("OR-Tools MCP Server v2.0.5", info);
        Assert.Contains($"Available Processors: {Environment.ProcessorCount}", info);
        Assert.Contains("Vehicle Routing (VRP/TSP)", info);
    }

    [Fact]
    public async Task LicenseStatusBehindTheCheckIsNotValid()
    {
        var status = await About("get_license_status");

        Assert.Contains("Valid: False", status);
        Assert.Contains("Required: True", status);
    }

    [Fact]
    public async Task RevalidateAndHeartbeatNeedAnInitialisedLicence()
    {
        Assert.Contains("License revalidation failed", await About("revalidate_license"));
        Assert.Contains("No license available for heartbeat", await About("send_heartbeat"));
    }

    [Fact]
    public async Task ValidateLicenseKeyReportsTheStandInsRefusal()
    {
        var report = await About("validate_license_key", """{"licenseKey":"TEST-KEY-0001"}""");

        Assert.Contains("Valid: False", report);
        Assert.Contains("Code: NOT_FOUND", report);
        Assert.Contains("Verify the license key is correct", report);
    }

    [Fact]
    public async Task SetLicenseKeyIsSeenByTheEnvironmentCheck()
    {
        try
        {
            Assert.Contains("No license key found", await About("check_license_environment"));
            Assert.Contains("License key set in Process", await About("set_license_key", """{"licenseKey":"TEST-KEY-0002","target":"process"}"""));
            var check = await About("check_license_environment");
            Assert.Contains("License Key Available: True", check);
            Assert.Contains("TEST-KEY...", check);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ORTOOLS_LICENSE_KEY", null);
        }
    }

    [Fact]
    public async Task BadActionsAndParametersGetTheToolsOwnMessages()
    {
        Assert.StartsWith("❌ Unknown action: 'launch'", await About("launch"));
        Assert.StartsWith("❌ Missing required parameter", await About("validate_license_key"));
        Assert.StartsWith("❌ License key cannot be empty", await About("validate_license_key", """{"other":1}"""));
        Assert.StartsWith("❌ Invalid JSON format", await About("set_license_key", "{licenseKey"));
        Assert.StartsWith("❌ Invalid target", await About("set_license_key", """{"licenseKey":"TEST-KEY-0003","target":"Galaxy"}"""));
    }

    [Fact]
    public async Task LicenseToolsTwinsAreServed()
    {
        var report = await server.CallAsync("or_validate_license_key", new() { ["licenseKey"] = "TEST-KEY-0001" });
        Assert.Contains("Code: NOT_FOUND", report);
        Assert.Contains("Valid: False", await server.CallAsync("or_get_license_status", new()));
    }

    [Fact]
    public async Task SampleProblemsAreServed()
    {
        var lp = await server.CallAsync("create_sample_problem", new() { ["problemType"] = "DietOptimization" });
        var qp = await server.CallAsync("create_sample_qp_problem", new() { ["problemType"] = "RiskMinimization" });

        Assert.Contains("\"name\":\"cheese\"", lp);
        Assert.Contains("\"quadraticCoefficients\":{\"asset1\":0.05", qp);
    }
}
