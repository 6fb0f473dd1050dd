using Mimerex.API.Common.Model.Database;

namespace Mimerex.Service.Services;

public interface IPersonService
{
    Task<tPerson> GetByEmailAsync(string email, CancellationToken cancellationToken);
    tPerson GetById(int personId);
    tPerson GetGuest();
    tPerson GetSystem();
    void InsertToEmailUsage(int personId, string email);
}
