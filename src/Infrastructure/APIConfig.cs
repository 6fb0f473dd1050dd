/*
 * Keeps tenant state per async flow and wires the library's provider settings to read it.
 * InitTenant stores the organization and the system person's id in AsyncLocal fields, and
 * ApplicationContextProvider reads them back. So InitTenant must run in the current flow, or in a
 * flow it was called from, before the library asks for the current person or organization.
 * InitLibrary installs the providers, and it adds the per-organization cache only when
 * multitenancy is enabled.
 */
using System.Collections.Concurrent;
using System.Runtime.Caching;
using System.Threading;
using Mimerex.API.Context;
using Mimerex.API.Setting;
using Mimerex.Context;
using Mimerex.Service.Services;
using Microsoft.Extensions.Configuration;
namespace Mimerex.Service.Infrastructure;

public static class APIConfig
{
    /// <summary>
    /// This is per async flow, and it reads 0 until InitTenant has run in this flow or in a parent
    /// flow.
    /// </summary>
    private static readonly AsyncLocal<int> SystemPersonId = new();
    private static readonly AsyncLocal<string?> Organization = new();

    public static void InitTenant(string organization)
    {
        Organization.Value = organization;

        using var scope = MimerexContext.GetConnectionScope();
        // Stores the id of the person returned by Global.Person.GetSystem, so GetCurrentPersonId
        // reports that person for this flow.
        SystemPersonId.Value = Global.Person.GetSystem(scope.LegacyConnection, scope.LegacyTransaction).Id;
    }

    public static void InitLibrary(bool multitenantEnabled, IAzureAdService azureAdService)
    {
        LibraryLifecycle.Init();
        ProviderSetting.ApplicationContextProvider = new ApplicationContextProvider();
        ProviderSetting.WebServiceAuthenticationProvider = azureAdService.GetApiAuthProvider();

        // Without multitenancy, no cache provider is assigned here, and
        // ProviderSetting.CacheProvider keeps whatever it already held.
        if (multitenantEnabled)
        {
            ProviderSetting.CacheProvider = new MimerexServiceCacheProvider();
        }
    }

    public static void DisposeLibrary() => LibraryLifecycle.DisposeLibrary();

    private class ApplicationContextProvider : IApplicationContextProvider
    {
        public string GetApplicationName() => "Mimerex Intune Connector Service";

        public int GetCurrentPersonId() => SystemPersonId.Value;

        public string GetDatabaseName()
        {
            using var scope = MimerexContext.GetConnectionScope();
            return scope.Connection.Database;
        }

        /// <summary>
        /// Returns an empty string when InitTenant has not run in this flow.
        /// </summary>
        public string GetOrganization() => Organization.Value ?? string.Empty;

        public string GetUserComputerName() => "";

        public string GetUserIPAddress() => "";

        public string GetConnectionString() => DatabaseConfig.GetConnectionString();
    }

    private class MimerexServiceCacheProvider : ICacheProvider
    {
        /// <summary>
        /// A flow with no organization set falls back to a cache keyed by the empty string, shared
        /// by all such flows. The name is prefixed, as MemoryCache refuses an empty name and
        /// 'default'.
        /// </summary>
        public MemoryCache GetCache()
        {
            var organization = Organization.Value ?? string.Empty;
            // For organization "north", this creates a cache named "Organization_north" on the
            // first call, and later calls reuse that same cache.
            return CacheMap.GetOrAdd(organization, org => new MemoryCache("Organization_" + org));
        }
        private static readonly ConcurrentDictionary<string, MemoryCache> CacheMap = new();
    }

}
