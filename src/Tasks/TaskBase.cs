/*
 * Abstract task base: subclasses implement RunAsync and Action, and may override hooks that
 * default to a five-second check period, activated and not forced. Static helpers report module
 * activation through Activation.
 */
using System.Threading;
using System.Threading.Tasks;
using Mimerex.API.Common;
using Mimerex.Global;
using Microsoft.Extensions.Logging;

namespace Mimerex.Service.Tasks
{
    public abstract class TaskBase
    {
        protected readonly ILogger<TaskBase> logger;

        public abstract Task RunAsync(CancellationToken cancellationToken);

        public abstract Task Action(CancellationToken cancellationToken);

        protected virtual int CheckPeriodSeconds => 5;

        public TaskBase(ILogger<TaskBase> logger) => this.logger = logger;

        public virtual bool IsActivated() => true;

        protected virtual bool RunForced() => false;

        /// <summary>
        /// The non-short-circuit | evaluates both module checks every call; the result is true if
        /// either module is activated.
        /// </summary>
        protected static bool IsSDActivated() =>
            Activation.IsModuleActivated(ModuleInfo.ModuleId.ServiceDesk) | Activation.IsModuleActivated(ModuleInfo.ModuleId.ServiceDeskLight);

        protected static bool IsAMActivated() => Activation.IsModuleActivated(ModuleInfo.ModuleId.AssetManagement);
    }
}
