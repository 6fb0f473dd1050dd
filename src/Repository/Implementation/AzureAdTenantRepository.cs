/*
 * Reads the Entra tenant id stored in the database through the ambient connection scope, taking
 * the AzureTenantId of the first row returned.
 */
using Mimerex.Context;
using Mimerex.Context.DB;
using Microsoft.Extensions.Logging;
using Dapper;

namespace Mimerex.Service.Repository.Implementation;

public class AzureAdTenantRepository : RepositoryBase, IAzureAdTenantRepository
{
    public AzureAdTenantRepository(ILogger<AzureAdTenantRepository> logger) : base(logger) { }

    public string GetTenantId()
    {
        using IConnectionScope scope = MimerexContext.GetConnectionScope();
        // With no rows, Dapper's ExecuteScalar returns null, which AzureAdService treats as an
        // unconfigured tenant.
        return scope.Connection.ExecuteScalar<string>("SELECT TOP 1 AzureTenantId FROM AzureAdTenant", transaction: scope.Transaction);
    }
}
