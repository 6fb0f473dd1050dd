/*
 * Supplies database connection strings and, when a MimerexTenants connection string is configured,
 * the tenant list held by a TenantCache. The cache exists only if multitenant mode was enabled at
 * construction, and the tenant members return null without it. GetCurrentTenant finds the tenant
 * whose connection string equals the active one.
 */
using Mimerex.Global.Connection;
using Mimerex.Service.Infrastructure;
using Mimerex.API.Internal;
using NLog;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace Mimerex.Service.Services.Implementation;

public class TenantService : ITenantService
{
    private readonly ILogger<TenantService> logger;
    private readonly IConfiguration configuration;
    private readonly TenantCache multitenantCache;


    public TenantService(ILogger<TenantService> logger, IConfiguration configuration)
    {
        this.logger = logger;
        this.configuration = configuration;
        if (IsMultitenantEnabled)
            multitenantCache = new(() => MultiTenantConnectionString);
    }

    public bool IsMultitenantEnabled
    {
        get
        {
            logger.LogInformation("Getting MimerexTenants connectionstring");
            // A configured string, even an empty one, enables multitenant mode; only a missing
            // entry, which GetConnectionString returns as null, disables it.
            return configuration.GetConnectionString("MimerexTenants") is not null;
        }
    }

    public string MultiTenantConnectionString
    {
        get
        {
            logger.LogInformation("Getting MimerexTenants connectionstring");
            return configuration.GetConnectionString("MimerexTenants");
        }
    }

    public string SingleTenantConnectionString
    {
        get
        {
            logger.LogInformation("Getting Db connectionstring");
            return configuration.GetConnectionString("Db");
        }
    }

    public IEnumerable<Tenant> AllTenants
    {
        get
        {
            logger.LogInformation("Getting all tenants");
            // Returns null, not an empty sequence, when no cache was created.
            return multitenantCache?.Tenants;
        }
    }

    public Tenant GetCurrentTenant()
    {
        if (!IsMultitenantEnabled)
            return null;

        string currentConnectionString = DatabaseConfig.GetConnectionString();
        // Uses exact, case-sensitive string equality, so the same database written with different
        // casing or keyword order matches no tenant, and null is returned.
        return AllTenants.FirstOrDefault(t => t.ConnectionString == currentConnectionString);
    }

    public void RefreshCache()
    {
        logger.LogInformation("Refreshing tenant cache");
        // Does nothing in single-tenant mode, where the cache is null.
        multitenantCache?.Refresh();
    }

    public NLog.ILogger GetDiagnosticsLogger() => TenantDiagnosticsLog.Get();
}
