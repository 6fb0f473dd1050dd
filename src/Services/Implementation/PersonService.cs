/*
 * Looks up people for the service layer: email lookup goes through the injected repository and
 * settles on a single match, while id, guest and system lookups and email-usage recording forward
 * to API.Common.Person.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.Service.Repository;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.Service.Services.Implementation
{
    public class PersonService : ServiceBase, IPersonService
    {
        private readonly IPersonRepository personRepository;
        public PersonService(ILogger<PersonService> logger,
                IPersonRepository personRepository)
            : base(logger)
        {
            this.personRepository = personRepository;
        }

        public async Task<tPerson> GetByEmailAsync(string email, CancellationToken cancellationToken)
        {
            logger.LogTrace("{email}", email);

            // A null email skips the repository entirely and yields null.
            if (email != null)
            {
                var personList = await personRepository.GetAllByEmailAsync(email, cancellationToken);
                // A sole match is returned even if its account is disabled; e.g. two rows, one
                // disabled, fall through to the next check and return the enabled one.
                if (personList.Count() == 1)
                    return personList.First();
                // Several enabled matches, or none, are ambiguous and end in null.
                if (personList.Count(p => !p.bPersonAccountDisabled) == 1)
                    return personList.First(p => !p.bPersonAccountDisabled);
            }

            return null;
        }

        public tPerson GetById(int personId)
        {
            return API.Common.Person.GetById(personId);
        }

        public tPerson GetGuest()
        {
            return API.Common.Person.GetGuest();
        }

        public tPerson GetSystem()
        {
            return API.Common.Person.GetSystem();
        }

        public void InsertToEmailUsage(int personId, string email)
        {
            API.Common.Person.InsertToEmailUsage(personId, email);
        }
    }
}
