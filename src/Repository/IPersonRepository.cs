using Mimerex.API.Common.Model.Database;

namespace Mimerex.Service.Repository;

public interface IPersonRepository
{
    Task<IEnumerable<tPerson>> GetAllByEmailAsync(string email, CancellationToken cancellationToken);
}
