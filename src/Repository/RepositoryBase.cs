/*
 * Base for repositories: stores the injected logger for subclasses and writes a trace entry each
 * time one is constructed.
 */
using Microsoft.Extensions.Logging;

namespace Mimerex.Service.Repository;

public abstract class RepositoryBase
{
    protected readonly ILogger<RepositoryBase> logger;

    protected RepositoryBase(ILogger<RepositoryBase> logger)
    {
        this.logger = logger;
        logger.LogTrace("Repository created");
    }
}
