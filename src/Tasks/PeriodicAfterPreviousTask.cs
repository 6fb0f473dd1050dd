/*
 * Runs a subclass's Action in a loop until cancellation, with runs spaced PeriodSeconds apart,
 * counted from either the start or the end of the previous run. RunAsync first starts a new
 * database context, then wakes every CheckPeriodSeconds to check whether NextRun has passed or
 * RunForced asks for a run.
 */
using Mimerex.Context;
using Microsoft.Extensions.Logging;
using System;

namespace Mimerex.Service.Tasks
{
    public abstract class PeriodicAfterPreviousTask : TaskBase
    {
        protected abstract int PeriodSeconds { get; }

        protected enum PeriodicAfterMoment { PreviousStarted, PreviousEnded };
        protected abstract PeriodicAfterMoment PeriodicAfter { get; }

        public virtual DateTime NextRun { get; set; } = DateTime.MinValue;

        public PeriodicAfterPreviousTask(ILogger<PeriodicAfterPreviousTask> logger) : base(logger)
        {
        }

        public sealed override async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken cancellationToken)
        {
            logger.LogInformation("Task has started.");
            // Create new connection after fork
            MimerexContext.DbContextProvider.StartNewContextAfterFork();
            do
            {
                // With the default NextRun of DateTime.MinValue, the first check always runs the
                // action.
                if (DateTime.Now > NextRun || RunForced())
                {
                    logger.LogInformation("Running action.");
                    // Example with PeriodSeconds 60 and an action taking 10 s: PreviousStarted
                    // schedules the next run 60 s after the start, while PreviousEnded schedules
                    // it 70 s after the start.
                    if (PeriodicAfter == PeriodicAfterMoment.PreviousStarted)
                    {
                        NextRun = DateTime.Now.AddSeconds(this.PeriodSeconds);
                    }

                    await Action(cancellationToken);

                    if (PeriodicAfter == PeriodicAfterMoment.PreviousEnded)
                    {
                        NextRun = DateTime.Now.AddSeconds(this.PeriodSeconds);
                    }
                }

                // A cancellation during this delay makes Task.Delay throw, so the loop ends by
                // exception rather than by reaching the while condition.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(this.CheckPeriodSeconds), cancellationToken);
            } while (!cancellationToken.IsCancellationRequested);
        }
    }
}
