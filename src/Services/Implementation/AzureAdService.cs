/*
 * Resolves Microsoft Entra ID settings and produces authorization headers for outgoing web-service
 * calls. The tenant id and client id come from configuration first, then from the database
 * repository or the property service, and an InvalidOperationException is thrown when neither
 * source has a value; the two boolean checks turn that exception into false. GetApiAuthProvider
 * returns a nested provider. For each application type, that provider picks a configuration
 * provider and builds an MSAL confidential client from its tenant, application id and secret. It
 * caches the client and acquires a client-credentials token synchronously. TeamsNotify settings
 * fall back to the default ones key by key.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Context;
using Mimerex.API.Utils;
using Mimerex.Context.DB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using System.Security.Cryptography.X509Certificates;
using Mimerex.Service.Repository;

namespace Mimerex.Service.Services.Implementation;

public class AzureAdService : ServiceBase, IAzureAdService
{
    private readonly IConfiguration configuration;
    private readonly IAzureAdTenantRepository azureAdTenantRepository;
    private readonly IPropertyService propertyService;
    /// <summary>
    /// Configuration keys checked before the database and property-service fallbacks in GetTenantId
    /// and GetClientId.
    /// </summary>
    private const string TenantIdConfigurationName = "AAD_TenantId";
    private const string AzureAppIdConfigurationName = "AzureApplicationId";
    /// <summary>
    /// Passed to MSAL as the client name of every confidential client built here.
    /// </summary>
    private const string AzureAdClientName = "Mimerex Intune Connector Service";

    public AzureAdService(ILogger<AzureAdService> logger, IConfiguration configuration, IAzureAdTenantRepository azureAdTenantRepository, IPropertyService propertyService) : base(logger)
    {
        this.configuration = configuration;
        this.azureAdTenantRepository = azureAdTenantRepository;
        this.propertyService = propertyService;
    }

    /// <summary>
    /// Only InvalidOperationException is caught, so other exceptions from the repository call, such
    /// as database errors, reach the caller.
    /// </summary>
    public bool IsTenantIdConfigured()
    {
        try
        {
            GetTenantId();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// False when no Entra application is configured, like IsTenantIdConfigured.
    /// </summary>
    public bool ShouldUseAADLogin()
    {
        try
        {
            // GetClientId never returns an empty value, so this is true exactly when GetClientId
            // returns without throwing.
            return !string.IsNullOrEmpty(GetClientId());
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A new provider is created on each call and reads settings through this service; MSAL clients
    /// are shared through CacheUtil.
    /// </summary>
    public IWebServiceAuthenticationProvider GetApiAuthProvider()
    {
        return new AzureAuthProvider(this);
    }

    /// <summary>
    /// Configuration wins when it holds any non-whitespace text. Otherwise the database value is
    /// used, and only a null or empty value raises the exception, so a whitespace-only stored value
    /// is returned as is.
    /// </summary>
    private string GetTenantId()
    {
        string tenantId = configuration[TenantIdConfigurationName];
        if (!string.IsNullOrWhiteSpace(tenantId))
            return tenantId;

        tenantId = azureAdTenantRepository.GetTenantId();

        if (string.IsNullOrEmpty(tenantId))
            throw new InvalidOperationException("Microsoft Entra tenant is not configured");

        return tenantId;
    }

    /// <summary>
    /// Same precedence as GetTenantId, with the property service's AzureApplicationId as the
    /// fallback.
    /// </summary>
    private string GetClientId()
    {
        string clientId = configuration[AzureAppIdConfigurationName];
        if (!string.IsNullOrWhiteSpace(clientId))
            return clientId;

        clientId = propertyService.AzureApplicationId;

        if (string.IsNullOrEmpty(clientId))
            throw new InvalidOperationException("Microsoft Entra ID application is not configured");

        return clientId;
    }

    private class AzureAuthProvider : IWebServiceAuthenticationProvider
    {
        private const string TenantIdCacheId = "TenantIdCache";
        private readonly AzureAdService serviceInstance;


        public AzureAuthProvider(AzureAdService serviceInstance)
        {
            this.serviceInstance = serviceInstance;
        }

        /// <summary>
        /// This is re-evaluated on every access and depends only on the default application id. A
        /// TeamsNotify-specific id alone therefore does not enable authentication.
        /// </summary>
        public bool ShouldUseAuthentication => serviceInstance.ShouldUseAADLogin();

        /// <summary>
        /// An empty string means no header is sent. For a null or empty scope, the client's own id
        /// is used: a client id abc gives the scope abc/.default, the form MSAL uses for
        /// client-credentials requests.
        /// </summary>
        public string GetAuthorizationHeaderValue(string scope, IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            if (!ShouldUseAuthentication)
                return string.Empty;

            var app = GetApp(applicationType);
            scope = string.IsNullOrEmpty(scope) ? $"{app.AppConfig.ClientId}/.default" : scope;

            // Blocks until the token task completes, and failures surface wrapped in an
            // AggregateException from Result.
            var result = app.AcquireTokenForClient(new[] { scope }).ExecuteAsync().Result;
            // MSAL formats the header as the token type followed by the access token, for example
            // Bearer and then the token.
            return result.CreateAuthorizationHeader();
        }

        IConfidentialClientApplication GetApp(IWebServiceAuthenticationProvider.ApplicationType applicationType = IWebServiceAuthenticationProvider.ApplicationType.AlvTmp)
        {
            if (!this.ShouldUseAuthentication)
                throw new InvalidOperationException("Microsoft Entra ID is not configured.");

            // The cache key depends only on the application type, so settings changed after a
            // client was built are not used until that cached entry is recreated.
            string cacheId = CreateClientCacheId(applicationType);

            // Passed as a factory rather than a built client, so construction runs only when
            // CacheUtil invokes it.
            IConfidentialClientApplication CreateClient() => CreateClientInner(applicationType);

            return CacheUtil.GetOrCreateCachedItem(cacheId, CreateClient, 10); // 10 minute timeout
        }

        IConfidentialClientApplication CreateClientInner(IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            // An unknown application type throws NotImplementedException from
            // GetConfigurationProvider before any client is built.
            var config = GetConfigurationProvider(applicationType).GetAadSetting();
            var options = new ConfidentialClientApplicationOptions()
            {
                ClientId = config.ApplicationId,
                ClientSecret = config.Secret,
                TenantId = config.TenantId,
                ClientName = AzureAdClientName,
            };

            return ConfidentialClientApplicationBuilder
                .CreateWithApplicationOptions(options)
                .Build();
        }

        public AadSetting GetAadSetting(IWebServiceAuthenticationProvider.ApplicationType applicationType = IWebServiceAuthenticationProvider.ApplicationType.AlvTmp)
        {
            return this.GetConfigurationProvider(applicationType).GetAadSetting();
        }

        static string CreateClientCacheId(IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            // For example, TeamsNotify gives AzureAdApp_TeamsNotify, so each enum member has its
            // own key and its own client.
            return $"AzureAdApp_{Enum.GetName(typeof(IWebServiceAuthenticationProvider.ApplicationType), applicationType)}";
        }

        private string GetSecret()
        {
            return this.serviceInstance.configuration[ConfigurationNames.ClientSecret];
        }

        public AadSetting GetAadSetting()
        {
            return new AadSetting
            {
                TenantId = serviceInstance.GetTenantId(),
                ApplicationId = serviceInstance.GetClientId(),
                Secret = GetSecret()
            };
        }

        /// <summary>
        /// Default settings are the shared tenant id, the default application id and the
        /// AAD_ClientSecret configuration value. Subclasses override the virtual getters to supply
        /// their own sources.
        /// </summary>
        private class AadDefaultConfigurationProvider
        {
            protected readonly AzureAdService serviceInstance;

            public AadDefaultConfigurationProvider(AzureAdService serviceInstance)
            {
                this.serviceInstance = serviceInstance ?? throw new ArgumentNullException(nameof(serviceInstance));
            }

            protected virtual string GetTenantId()
            {
                // Cached under one fixed key for every provider and application type, so all
                // clients share the tenant id, and a change reaches them only after that entry
                // expires.
                return CacheUtil.GetOrCreateCachedItem(TenantIdCacheId, serviceInstance.GetTenantId, 1440 /* 1 day */);
            }

            protected virtual string GetApplicationId()
            {
                return serviceInstance.GetClientId();
            }

            protected virtual string GetClientSecret()
            {
                // Read from configuration on every call with no database fallback; a missing key
                // yields null.
                return this.serviceInstance.configuration[ConfigurationNames.ClientSecret];
            }

            public AadSetting GetAadSetting()
            {
                return new AadSetting
                {
                    TenantId = GetTenantId(),
                    ApplicationId = GetApplicationId(),
                    Secret = GetClientSecret()
                };
            }
        }

        private AadDefaultConfigurationProvider GetConfigurationProvider(IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            // A new provider is created per call and keeps no state between requests.
            switch (applicationType)
            {
                case IWebServiceAuthenticationProvider.ApplicationType.AlvTmp:
                    return new AadDefaultConfigurationProvider(serviceInstance);
                case IWebServiceAuthenticationProvider.ApplicationType.TeamsNotify:
                    return new AadConfigurationProviderWithFallback("TeamsNotify", serviceInstance);
                default:
                    throw new NotImplementedException($"Unknown application of type {applicationType}");
            }
        }

        /// <summary>
        /// Reads keys built from a prefix and falls back to the default provider, value by value,
        /// when a key is missing or whitespace. The tenant id is always the shared one.
        /// </summary>
        private class AadConfigurationProviderWithFallback : AadDefaultConfigurationProvider
        {
            const string AppIdConfigurationNameSuffix = "_AAD_ApplicationId";
            const string AppSecretConfigurationNameSuffix = "_AAD_ApplicationSecret";

            readonly string ConfigurationName;
            
            public AadConfigurationProviderWithFallback(string configurationName, AzureAdService serviceInstance) : base(serviceInstance)
            {
                ConfigurationName = configurationName;
            }

            protected override string GetTenantId()
            {
                return base.GetTenantId();
            }

            protected override string GetApplicationId()
            {
                // With the prefix TeamsNotify the key is TeamsNotify_AAD_ApplicationId. A blank
                // value falls back to the default client id, which throws if that is also unset.
                string appId = serviceInstance.configuration[ConfigurationName + AppIdConfigurationNameSuffix];
                if (string.IsNullOrWhiteSpace(appId))
                    appId = base.GetApplicationId();
                return appId;
            }

            protected override string GetClientSecret()
            {
                // The id and secret fall back independently, so a TeamsNotify-specific id can end
                // up paired with the default AAD_ClientSecret.
                string appSecret = serviceInstance.configuration[ConfigurationName + AppSecretConfigurationNameSuffix];
                if (string.IsNullOrWhiteSpace(appSecret))
                    appSecret = base.GetClientSecret();
                return appSecret;
            }
        }

        private static class ConfigurationNames
        {
            public const string ClientSecret = "AAD_ClientSecret";
            public const string TenantId = "AAD_TenantId";
        }
    }
}
