using Mimerex.Global.Connection;

namespace Mimerex.Service.Services;

public interface ITenantService
{
    bool IsMultitenantEnabled { get; }
    string MultiTenantConnectionString { get; }
    string SingleTenantConnectionString { get; }
    IEnumerable<Tenant> AllTenants { get; }
    Tenant GetCurrentTenant();
    void RefreshCache();
    NLog.ILogger GetDiagnosticsLogger();
}
