using Mimerex.API.Context;

namespace Mimerex.Service.Services;

public interface IAzureAdService
{
    bool IsTenantIdConfigured();
    bool ShouldUseAADLogin();
    IWebServiceAuthenticationProvider GetApiAuthProvider();
}
