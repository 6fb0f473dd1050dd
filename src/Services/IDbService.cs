namespace Mimerex.Service.Services;

public interface IDbService
{
    void CheckVersion();
    int GetDbLocaleId();
}
