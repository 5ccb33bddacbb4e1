using LP.Services;
using LP.Services.MonteCarlo;
using LP.Services.Specialized;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OrtoolsMcpServer.Licensing;

namespace OrtoolsMcpServer;

/// <summary>
/// Starts the MCP server on stdio once the licence check has passed. Logs go to stderr, since
/// stdout carries the protocol.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        AddServerServices(builder.Services).WithStdioServerTransport();

        using var host = builder.Build();
        if (!await host.Services.GetRequiredService<LicenseService>().InitializeLicenseAsync())
        {
            return 1;
        }

        await host.RunAsync();
        return 0;
    }

    /// <summary>
    /// The licensing services, the solver services the tools take, and the tools themselves; the
    /// caller adds the transport.
    /// </summary>
    public static IMcpServerBuilder AddServerServices(IServiceCollection services)
    {
        services.AddSingleton<KeygenClient>();
        services.AddSingleton<FingerprintService>();
        services.AddSingleton<LicenseCacheService>();
        services.AddSingleton<LicenseService>();
        services.AddHostedService(provider => provider.GetRequiredService<LicenseService>());

        services.AddSingleton<ILpSolverService, LpSolverService>();
        services.AddSingleton<IAnalyticsService, PureAnalyticsService>();
        services.AddSingleton<IAssignmentSolverService, AssignmentSolverService>();
        services.AddSingleton<IMixedIntegerSolverService, MixedIntegerSolverService>();
        services.AddSingleton<IRoutingSolverService, RoutingSolverService>();
        services.AddSingleton<IConstraintSolverService, ConstraintSolverService>();
        services.AddSingleton<ISchedulingSolverService, SchedulingSolverService>();
        services.AddSingleton<IPackingSolverService, PackingSolverService>();
        services.AddSingleton<INetworkFlowSolverService, NetworkFlowSolverService>();
        services.AddSingleton<IPolygonPackingSolverService, PolygonPackingSolverService>();
        services.AddSingleton<IGameTheorySolverService, GameTheorySolverService>();
        services.AddSingleton<IMonteCarloEngine, MonteCarloEngine>();
        // ConfigureSimulation changes the engine's settings, so every call gets its own engine.
        services.AddTransient<IRGMMonteCarloEngine, RGMMonteCarloEngine>();

        return services.AddMcpServer().WithToolsFromAssembly();
    }
}
