using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mimerex.Service.Infrastructure;
using Mimerex.Service.Services;
using SqlServerStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mimerex.Service.Tests;

/// <summary>
/// The SQL Server stand-in, started once in-process; each test makes its own databases from
/// db/schema.sql, and the database named Tenants from db/tenants.sql.
/// </summary>
internal static class TestDatabase
{
    private static readonly TdsServer Server = new(0, Path.Combine(Path.GetTempPath(), "mimerex-tests", Guid.NewGuid().ToString("N")),
        Path.Combine(AppContext.BaseDirectory, "schema.sql"), "Tenants=" + Path.Combine(AppContext.BaseDirectory, "tenants.sql"));

    public static string ConnectionString(string database = null) =>
        $"Server=127.0.0.1,{Server.Port};Database={database ?? "T" + Guid.NewGuid().ToString("N")};User Id=sa;Password=any;Encrypt=false";

    public static int Execute(string connectionString, string sql, object param = null)
    {
        using var connection = new SqlConnection(connectionString);
        return connection.Execute(sql, param);
    }

    /// <summary>
    /// Fills a container and initialises the library and one tenant as the service's start does.
    /// </summary>
    public static ServiceProvider StartTenant(string connectionString, Dictionary<string, string> settings = null, Action<IServiceCollection> configure = null)
    {
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build());
        services.RegisterServices();
        services.RegisterProviders();
        services.RegisterRepos();
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        DatabaseConfig.Init();
        APIConfig.InitLibrary(provider.GetRequiredService<ITenantService>().IsMultitenantEnabled, provider.GetRequiredService<IAzureAdService>());
        DatabaseConfig.SetConnectionString(connectionString);
        APIConfig.InitTenant("");
        return provider;
    }
}
