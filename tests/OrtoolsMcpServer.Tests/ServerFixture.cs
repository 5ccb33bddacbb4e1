using System.Globalization;
using System.IO.Pipelines;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrtoolsMcpServer.Tests;

/// <summary>
/// The server as Program wires it, reached by an MCP client over in-memory pipes, with the licence
/// server stand-in and the Maps replacement on a loopback port. The licence check itself is never
/// passed: the tools are called behind it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _stubs;
    private IHost? _host;

    public McpClient Client { get; private set; } = null!;
    public IServiceProvider Services => _host!.Services;
    public string StubUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var stubBuilder = WebApplication.CreateBuilder();
        stubBuilder.WebHost.UseUrls("http://127.0.0.1:0");
        stubBuilder.Logging.ClearProviders();
        _stubs = stubBuilder.Build();
        _stubs.MapKeygenStandIn();
        _stubs.MapMapsStandIn();
        await _stubs.StartAsync();
        StubUrl = _stubs.Urls.First();
        Environment.SetEnvironmentVariable("KEYGEN_API_URL", StubUrl);
        Environment.SetEnvironmentVariable("KEYGEN_ACCOUNT", "local");
        Environment.SetEnvironmentVariable("GOOGLE_MAPS_BASE_URL", StubUrl + "/maps/api");
        Environment.SetEnvironmentVariable("GOOGLE_MAPS_API_KEY", null);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        var clientToServer = new Pipe();
        var serverToClient = new Pipe();
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        Program.AddServerServices(builder.Services)
            .WithStreamServerTransport(clientToServer.Reader.AsStream(), serverToClient.Writer.AsStream());
        _host = builder.Build();
        await _host.StartAsync();

        Client = await McpClient.CreateAsync(new StreamClientTransport(clientToServer.Writer.AsStream(), serverToClient.Reader.AsStream()));
    }

    /// <summary>Calls a tool as an MCP client does and returns its text.</summary>
    public async Task<string> CallAsync(string tool, Dictionary<string, object?> arguments)
    {
        var result = await Client.CallToolAsync(tool, arguments);
        return string.Concat(result.Content.OfType<TextContentBlock>().Select(block => block.Text));
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await _host!.StopAsync();
        _host.Dispose();
        await _stubs!.DisposeAsync();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
