// Stand-in for the Mimerex library (outside code): providers, settings, cache and tenants.
using System.Runtime.Caching;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.Common.Model;
using Mimerex.API.Setting;
using Mimerex.Global.Connection;

namespace Mimerex.API.Context
{
    public interface IApplicationContextProvider
    {
        string GetApplicationName();
        int GetCurrentPersonId();
        string GetDatabaseName();
        string GetOrganization();
        string GetUserComputerName();
        string GetUserIPAddress();
        string GetConnectionString();
    }

    public interface ICacheProvider
    {
        MemoryCache GetCache();
    }

    public interface IWebServiceAuthenticationProvider
    {
        enum ApplicationType { AlvTmp, TeamsNotify }

        bool ShouldUseAuthentication { get; }

        string GetAuthorizationHeaderValue(string scope, ApplicationType applicationType);

        AadSetting GetAadSetting(ApplicationType applicationType = ApplicationType.AlvTmp);

        AadSetting GetAadSetting();
    }

    public static class LibraryLifecycle
    {
        private static MemoryCache defaultCache;

        /// <summary>
        /// Gives the library one shared cache until the caller sets its own provider.
        /// </summary>
        public static void Init()
        {
            defaultCache = new MemoryCache("Mimerex");
            ProviderSetting.CacheProvider = new DefaultCacheProvider();
        }

        public static void DisposeLibrary()
        {
            if (ProviderSetting.CacheProvider is DefaultCacheProvider)
                ProviderSetting.CacheProvider = null;
            defaultCache?.Dispose();
            defaultCache = null;
        }

        private class DefaultCacheProvider : ICacheProvider
        {
            public MemoryCache GetCache() => defaultCache;
        }
    }
}

namespace Mimerex.API.Setting
{
    public static class ProviderSetting
    {
        public static Context.IApplicationContextProvider ApplicationContextProvider { get; set; }
        public static Context.IWebServiceAuthenticationProvider WebServiceAuthenticationProvider { get; set; }
        public static Context.ICacheProvider CacheProvider { get; set; }
    }
}

namespace Mimerex.API.Utils
{
    public static class CacheUtil
    {
        public static T GetOrCreateCachedItem<T>(string key, Func<T> factory, int minutes)
        {
            var cache = ProviderSetting.CacheProvider.GetCache();
            if (cache.Get(key) is T item)
                return item;
            item = factory();
            cache.Set(key, item, DateTimeOffset.Now.AddMinutes(minutes));
            return item;
        }
    }
}

namespace Mimerex.API.Internal
{
    /// <summary>
    /// Reads the tenants from the tenants database once and keeps them until Refresh().
    /// </summary>
    public class TenantCache
    {
        private readonly Func<string> connectionString;
        private List<Tenant> tenants;

        public TenantCache(Func<string> connectionString) => this.connectionString = connectionString;

        public IEnumerable<Tenant> Tenants
        {
            get
            {
                if (this.tenants == null)
                {
                    using var connection = new SqlConnection(this.connectionString());
                    this.tenants = connection.Query<Tenant>("SELECT Organization, ConnectionString FROM tTenant").ToList();
                }
                return this.tenants;
            }
        }

        public void Refresh() => this.tenants = null;
    }

    public static class TenantDiagnosticsLog
    {
        public static NLog.Logger Get() =>
            NLog.LogManager.GetLogger("TenantDiagnostics." + ProviderSetting.ApplicationContextProvider?.GetOrganization());
    }
}
