/*
 * Checks the scheduling of PeriodicAfterPreviousTask with CountingTask, which records each Action
 * run with its start, end and connection, records each value assigned to NextRun, and cancels the
 * shared token after the second run. The theory covers both moments from which the next run is
 * counted: the previous start and the previous end.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Mimerex.Context;
using Mimerex.Service.Tasks;

namespace Mimerex.Service.Tests;

public class TaskTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PeriodicTask_RunsAtOnce_ThenAfterThePeriod_UntilCancelled(bool afterEnd)
    {
        // Initialises the library and a tenant so connection scopes can be opened.
        TestDatabase.StartTenant(TestDatabase.ConnectionString());
        using var cancellation = new CancellationTokenSource();
        var task = new CountingTask(afterEnd, cancellation);
        // This outer scope stays open during the runs, so the last check can show the runs use
        // other connections.
        using var scope = MimerexContext.GetConnectionScope();
        var started = DateTime.Now;

        // Cancelling after the second run ends RunAsync with OperationCanceledException or a
        // derived type.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task.RunAsync(cancellation.Token));

        Assert.Equal(2, task.Runs.Count);
        // The first run starts within half a second, so nothing is waited for before it.
        Assert.InRange((task.Runs[0].Start - started).TotalSeconds, 0, 0.5);
        // Counting from the end, the next run is about End + 1 s (Start + 1.3 s, since Action
        // waits 300 ms); counting from the start it is Start + 1 s; the check allows 0.1 s either
        // way.
        var expected = (afterEnd ? task.Runs[0].End : task.Runs[0].Start).AddSeconds(1);
        Assert.InRange((task.NextRuns[0] - expected).TotalSeconds, -0.1, 0.1);
        Assert.True(task.Runs[1].Start > task.NextRuns[0]);
        Assert.DoesNotContain(task.Runs, r => r.Connection == scope.Connection);
    }

    private class CountingTask : PeriodicAfterPreviousTask
    {
        private readonly bool afterEnd;
        private readonly CancellationTokenSource cancellation;

        public CountingTask(bool afterEnd, CancellationTokenSource cancellation) : base(NullLogger<PeriodicAfterPreviousTask>.Instance)
        {
            this.afterEnd = afterEnd;
            this.cancellation = cancellation;
        }

        public List<(DateTime Start, DateTime End, SqlConnection Connection)> Runs { get; } = new();

        public List<DateTime> NextRuns { get; } = new();

        /// <summary>
        /// Each assigned value is stored in the base and added to NextRuns, so every scheduled time
        /// can be checked.
        /// </summary>
        public override DateTime NextRun
        {
            get => base.NextRun;
            set => this.NextRuns.Add(base.NextRun = value);
        }

        protected override int PeriodSeconds => 1;

        protected override int CheckPeriodSeconds => 1;

        protected override PeriodicAfterMoment PeriodicAfter => this.afterEnd ? PeriodicAfterMoment.PreviousEnded : PeriodicAfterMoment.PreviousStarted;

        public override async Task Action(CancellationToken cancellationToken)
        {
            var start = DateTime.Now;
            using var scope = MimerexContext.GetConnectionScope();
            // The 300 ms wait separates End from Start, so the two modes schedule about 0.3 s
            // apart.
            await Task.Delay(300);
            this.Runs.Add((start, DateTime.Now, scope.Connection));
            // Cancelling after the second run ends the loop with exactly two runs recorded.
            if (this.Runs.Count == 2)
                this.cancellation.Cancel();
        }
    }
}
