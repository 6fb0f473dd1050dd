/*
 * Checks the tenant-level services of the Mimerex service against freshly created databases. Each
 * test builds a container with TestDatabase.StartTenant, which registers the services and
 * initialises the library and one tenant, then resolves a service and checks what it reads and
 * writes. Rows are seeded or changed with raw SQL through TestDatabase.Execute, either before the
 * container starts or between service calls, which shows when a service reads the database again
 * and when it answers from a cache. Several tests read the static providers in ProviderSetting,
 * which need the initialisation StartTenant performs, so the container is always started before
 * they are used.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Mimerex.API.Common.Model;
using Mimerex.API.Context;
using Mimerex.API.Setting;
using Mimerex.API.Utils;
using Mimerex.Service.Infrastructure;
using Mimerex.Service.Services;

namespace Mimerex.Service.Tests;

public class ServiceTests
{
    /// <summary>
    /// Called without a name, ConnectionString makes a new database named from a fresh GUID, so
    /// each test gets its own schema copy.
    /// </summary>
    private readonly string connectionString = TestDatabase.ConnectionString();

    [Fact]
    public void DbService_ChecksTheVersionAndReadsTheLocale()
    {
        var dbService = TestDatabase.StartTenant(this.connectionString).GetRequiredService<IDbService>();

        // The fresh schema holds the expected version, so this call passes; the same call throws
        // after the update below, so the version is read from tDbProperty again on each check.
        dbService.CheckVersion();
        Assert.Equal(1033, dbService.GetDbLocaleId());
        TestDatabase.Execute(this.connectionString, "UPDATE tDbProperty SET sDbPropertyValue = '0' WHERE sDbPropertyName = 'DbVersion'");
        Assert.Throws<InvalidOperationException>(dbService.CheckVersion);
    }

    [Fact]
    public void TenantService_ListsRefreshesAndFindsTheCurrentTenant()
    {
        // The Tenants database has a fixed name shared by tests, so its table is emptied first and
        // the counts below see only this test's rows.
        string tenants = TestDatabase.ConnectionString("Tenants");
        TestDatabase.Execute(tenants, "DELETE FROM tTenant");
        TestDatabase.Execute(tenants, "INSERT INTO tTenant (Organization, ConnectionString) VALUES ('A', @cs)", new { cs = this.connectionString });
        // The tenants connection string is given as configuration, so the tenant service reads its
        // list from that database.
        var tenantService = TestDatabase.StartTenant(this.connectionString, new() { ["ConnectionStrings:MimerexTenants"] = tenants })
            .GetRequiredService<ITenantService>();

        Assert.Equal("A", tenantService.AllTenants.Single().Organization);
        // The current tenant resolves to A, even though StartTenant initialised the tenant with an
        // empty organization.
        Assert.Equal("A", tenantService.GetCurrentTenant().Organization);
        TestDatabase.Execute(tenants, "INSERT INTO tTenant (Organization, ConnectionString) VALUES ('B', 'other')");
        // B was inserted after the first read and is not listed yet, so AllTenants answers from a
        // cache; its connection string 'other' is never opened by listing.
        Assert.Single(tenantService.AllTenants);
        tenantService.RefreshCache();
        // Order makes the check independent of the order in which rows come back.
        Assert.Equal(new[] { "A", "B" }, tenantService.AllTenants.Select(t => t.Organization).Order());
        Assert.NotNull(tenantService.GetDiagnosticsLogger());
    }

    [Fact]
    public async Task TenantContext_IsThatOfTheFlow_AndTheCacheIsSplitPerOrganization()
    {
        // Giving SYSTEM the Id 5 makes the person id read inside the flow distinguishable from the
        // schema's default.
        TestDatabase.Execute(this.connectionString, "UPDATE tPerson SET Id = 5 WHERE sPersonLogin = 'SYSTEM'");
        // The library is started on another new database, so the values read below can only come
        // from the connection string and tenant set inside each InTenant task.
        TestDatabase.StartTenant(TestDatabase.ConnectionString(), new() { ["ConnectionStrings:MimerexTenants"] = TestDatabase.ConnectionString("Tenants") });
        string Cached(string value) => CacheUtil.GetOrCreateCachedItem("key", () => value, 1);
        // Each read runs on a thread-pool task that sets the connection string and tenant first,
        // so the tenant context belongs to that flow and not to the test's own flow.
        Task<T> InTenant<T>(string organization, Func<T> read) => Task.Run(() =>
        {
            DatabaseConfig.SetConnectionString(this.connectionString);
            APIConfig.InitTenant(organization);
            return read();
        });
        var context = ProviderSetting.ApplicationContextProvider;

        // Expects the SYSTEM person 5, the organization X, the database name taken from the
        // connection string's InitialCatalog, and the connection string itself.
        Assert.Equal((5, "X", new SqlConnectionStringBuilder(this.connectionString).InitialCatalog, this.connectionString),
            await InTenant("X", () => (context.GetCurrentPersonId(), context.GetOrganization(), context.GetDatabaseName(), context.GetConnectionString())));
        Assert.Equal("X", await InTenant("X", () => Cached("X")));
        // X's cache already holds "X" under "key", so the factory with "Y" is not used and "X"
        // comes back.
        Assert.Equal("X", await InTenant("X", () => Cached("Y")));
        // Tenant Y has its own cache, so the same key is still empty there and "Y" is stored and
        // returned.
        Assert.Equal("Y", await InTenant("Y", () => Cached("Y")));
        // This flow's organization is empty: the fallback cache.
        Assert.Equal("none", Cached("none"));
    }

    [Fact]
    public async Task PersonByEmail_ReturnsTheOneMatchOrTheOneEnabled_ElseNull()
    {
        // Seeds 10 as a single disabled match, 11 and 12 as two matches of which only 12 is
        // enabled (through Email2 and in another case), 13 and 14 as two enabled matches, and 15
        // (removed, enabled) with 16 (disabled).
        TestDatabase.Execute(this.connectionString, @"INSERT INTO tPerson (Id, sPersonEmail, Email2, bPersonAccountDisabled, dPersonRemoved) VALUES
            (10, 'one@x', NULL, 1, NULL), (11, 'two@x', NULL, 1, NULL), (12, NULL, 'Two@X', 0, NULL),
            (13, 'many@x', NULL, 0, NULL), (14, 'many@x', NULL, 0, NULL), (15, 'gone@x', NULL, 0, @removed), (16, 'gone@x', NULL, 1, NULL)",
            new { removed = DateTime.Now });
        var personService = TestDatabase.StartTenant(this.connectionString).GetRequiredService<IPersonService>();
        async Task<int?> Find(string email) => (await personService.GetByEmailAsync(email, CancellationToken.None))?.Id;

        // The search ignores case, and a single match is returned even when its account is
        // disabled.
        Assert.Equal(10, await Find("ONE@x"));
        // Both 11 and 12 match, and 12 wins as the only enabled one.
        Assert.Equal(12, await Find("two@x"));
        // Two enabled matches leave no single answer, so the result is null.
        Assert.Null(await Find("many@x"));
        Assert.Null(await Find(null));
        // The removed row 15 is not taken although it is enabled, which leaves 16 as the one
        // match.
        Assert.Equal(16, await Find("gone@x"));
    }

    [Fact]
    public void Persons_ByIdGuestSystem_AndEmailUsageIsRecorded()
    {
        var personService = TestDatabase.StartTenant(this.connectionString).GetRequiredService<IPersonService>();

        // The schema seeds the system person as 1 and the guest as 2.
        Assert.Equal(1, personService.GetSystem().Id);
        Assert.Equal(2, personService.GetGuest().Id);
        Assert.Equal(2, personService.GetById(2).Id);
        personService.InsertToEmailUsage(2, "guest@x");
        // Execute returns the count of matched rows; the no-op update matches exactly one row only
        // if InsertToEmailUsage wrote one usage row for that person and address.
        Assert.Equal(1, TestDatabase.Execute(this.connectionString, "UPDATE tPersonEmailUsage SET sEmail = sEmail WHERE iPersonId = 2 AND sEmail = 'guest@x'"));
    }

    [Fact]
    public void Properties_AreReadAndWrittenForEachType()
    {
        var properties = TestDatabase.StartTenant(this.connectionString).GetRequiredService<IPropertyService>();
        var date = new DateTime(2026, 5, 6, 7, 8, 9);

        // Before any write, an unset text property reads as null and an unset date as
        // DateTime.MinValue.
        Assert.Null(properties.MailerDaemons);
        Assert.Equal(DateTime.MinValue, properties.LicenceExpirationLastSend);
        properties.MailerDaemons = "daemon@x";
        properties.RegisterCustomer = true;
        properties.LicenceExpirationLastSend = date;
        properties.RegisterCustomer_LastFailedAttempt = date;
        // The user count is stored directly as the text '42' and must read back as the integer 42,
        // so the service parses the stored string.
        TestDatabase.Execute(this.connectionString, "INSERT INTO tDbProperty (sDbPropertyName, sDbPropertyValue) VALUES ('ServiceDesk_UserCount', '42')");

        Assert.Equal(("daemon@x", true, date, date, 42), (properties.MailerDaemons, properties.RegisterCustomer,
            properties.LicenceExpirationLastSend, properties.RegisterCustomer_LastFailedAttempt, properties.ServiceDesk_UserCount));
        // Writing null to the nullable date makes it read back as null.
        properties.RegisterCustomer_LastFailedAttempt = null;
        Assert.Null(properties.RegisterCustomer_LastFailedAttempt);
    }

    [Fact]
    public void EntraId_IsOffWhenNothingIsConfigured()
    {
        var azureAdService = TestDatabase.StartTenant(this.connectionString).GetRequiredService<IAzureAdService>();

        // With no configuration and no AzureAdTenant row, Entra ID login is off and the
        // authorization header value is an empty string.
        Assert.False(azureAdService.IsTenantIdConfigured());
        Assert.False(azureAdService.ShouldUseAADLogin());
        Assert.Equal("", ProviderSetting.WebServiceAuthenticationProvider.GetAuthorizationHeaderValue("", IWebServiceAuthenticationProvider.ApplicationType.AlvTmp));
    }

    [Fact]
    public void EntraId_SettingsComeFromConfigurationFirst_ThenTheDatabase()
    {
        // The database supplies the tenant id 'db-tenant' and the application id 'db-app' used
        // whenever configuration gives none.
        TestDatabase.Execute(this.connectionString, @"INSERT INTO AzureAdTenant (AzureTenantId) VALUES ('db-tenant');
            INSERT INTO tDbProperty (sDbPropertyName, sDbPropertyValue) VALUES ('AzureApplicationId', 'db-app')");
        // Starts a new container for each settings set, asserts that AAD login is on, and reads
        // the setting for one application type from the static provider that this start installs.
        AadSetting Setting(IWebServiceAuthenticationProvider.ApplicationType type, Dictionary<string, string> settings)
        {
            Assert.True(TestDatabase.StartTenant(this.connectionString, settings).GetRequiredService<IAzureAdService>().ShouldUseAADLogin());
            return ProviderSetting.WebServiceAuthenticationProvider.GetAadSetting(type);
        }
        string Text(AadSetting s) => $"{s.TenantId} {s.ApplicationId} {s.Secret}";
        const IWebServiceAuthenticationProvider.ApplicationType AlvTmp = IWebServiceAuthenticationProvider.ApplicationType.AlvTmp, Teams = IWebServiceAuthenticationProvider.ApplicationType.TeamsNotify;

        // A tenant id of only whitespace counts as unset, so both ids come from the database and,
        // with no secret configured, the text ends in a space.
        Assert.Equal("db-tenant db-app ", Text(Setting(AlvTmp, new() { ["AAD_TenantId"] = " " })));
        // Configured values take the place of the database ones for all three parts.
        Assert.Equal("cfg-tenant cfg-app secret", Text(Setting(AlvTmp, new() { ["AAD_TenantId"] = "cfg-tenant", ["AzureApplicationId"] = "cfg-app", ["AAD_ClientSecret"] = "secret" })));
        // For Teams the TeamsNotify application id is used, the tenant falls back to the database
        // and the secret to AAD_ClientSecret.
        Assert.Equal("db-tenant teams-app secret", Text(Setting(Teams, new() { ["TeamsNotify_AAD_ApplicationId"] = "teams-app", ["AAD_ClientSecret"] = "secret" })));
        // Teams prefers its own secret over AAD_ClientSecret, while the application id falls back
        // to the database.
        Assert.Equal("db-tenant db-app teams-secret", Text(Setting(Teams, new() { ["TeamsNotify_AAD_ApplicationSecret"] = "teams-secret", ["AAD_ClientSecret"] = "secret" })));
    }
}
