/*
 * Abstract service base that keeps an injected logger for subclasses and logs a trace entry on
 * construction.
 */
using Microsoft.Extensions.Logging;

namespace Mimerex.Service.Services
{
    public abstract class ServiceBase
    {
        protected readonly ILogger<ServiceBase> logger;

        protected ServiceBase(ILogger<ServiceBase> logger)
        {
            this.logger = logger;
            this.logger.LogTrace("Service created");
        }
    }
}
