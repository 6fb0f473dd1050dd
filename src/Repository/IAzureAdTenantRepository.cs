namespace Mimerex.Service.Repository;

public interface IAzureAdTenantRepository
{
    string GetTenantId();
}
