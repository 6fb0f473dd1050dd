/*
 * Reads person rows by e-mail address with Dapper, using a connection scope taken from
 * MimerexContext.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using System;
using Mimerex.Context;
using Mimerex.API.Common.Model.Database;
namespace Mimerex.Service.Repository.Implementation;

internal class PersonRepository : RepositoryBase, IPersonRepository
{
    public PersonRepository(ILogger<PersonRepository> logger)
        : base(logger)
    {
    }

    public async Task<IEnumerable<tPerson>> GetAllByEmailAsync(string email, CancellationToken cancellationToken)
    {
        logger.LogTrace("{email}", email);

        // The scope is disposed when the method returns, after the awaited query has finished.
        using var scope = MimerexContext.GetConnectionScope();
        // Matches either e-mail column without regard to case and skips removed persons. Ordering
        // by bPersonAccountDisabled puts enabled accounts (0) first. An address with no match
        // yields an empty sequence.
        return await scope.Connection.QueryAsync<tPerson>(new CommandDefinition(
            @"SELECT *
                    FROM tPerson 
                    WHERE (LOWER(sPersonEmail)=LOWER(@email) or LOWER(Email2)=LOWER(@email)) AND dPersonRemoved IS NULL 
                    order by bPersonAccountDisabled", new { email }, scope.LegacyTransaction, cancellationToken: cancellationToken));
    }
}
