/*
 * Starts the real host from Program.CreateHost with connection strings passed as command-line
 * arguments, and checks startup and shutdown through the log lines it writes. The constructor
 * sends NLog messages at Info and above to an in-memory target, and RunHostUntil starts the host,
 * polls that target until the expected line has appeared often enough, then stops the host so the
 * shutdown lines are logged too. The planner test skips the host and builds a container directly
 * with recording tasks to see which tasks the planner starts.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mimerex.Global;
using Mimerex.Service.Services;
using Mimerex.Service.Tasks;
using NLog;
using NLog.Targets;

namespace Mimerex.Service.Tests;

public class StartTests
{
    /// <summary>
    /// With the layout reduced to the message, assertions can compare the exact text of each line.
    /// </summary>
    private readonly MemoryTarget log = new() { Layout = "${message}" };

    /// <summary>
    /// xUnit makes a new instance for each test, so each test replaces the global NLog
    /// configuration with its own target and sees no earlier test's lines.
    /// </summary>
    public StartTests() => LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(NLog.LogLevel.Info).WriteTo(this.log));

    private async Task RunHostUntil(string[] args, int logLines, string lastLine)
    {
        using var host = Program.CreateHost(args);
        await host.StartAsync();
        // Polls up to 100 times at 100 ms, about ten seconds, until lastLine has been logged
        // logLines times; the host is stopped either way, and the assertions then report what is
        // missing.
        for (int i = 0; i < 100 && this.log.Logs.Count(l => l.Contains(lastLine)) < logLines; i++)
            await Task.Delay(100);
        await host.StopAsync();
    }

    [Fact]
    public async Task OneTenant_IsInitialisedCheckedAndStoppedCleanly()
    {
        await this.RunHostUntil(new[] { "--ConnectionStrings:Db=" + TestDatabase.ConnectionString() }, 1, "task(s) started");

        Assert.Contains("Library initialised.", this.log.Logs);
        // With a single database connection string the tenant has an empty organization name.
        Assert.Contains("Tenant '' initialised, system person 1.", this.log.Logs);
        Assert.Contains("Tenant '': database version checked.", this.log.Logs);
        // The shutdown message must come after every other line.
        Assert.Equal("Planners stopped, library disposed.", this.log.Logs.Last());
    }

    [Fact]
    public async Task ManyTenants_EachRunsWithItsOwnSystemPerson_AndAnotherVersionIsReported()
    {
        // Each ConnectionString call without a name makes a separate database, so A, B and Old
        // each get their own schema.
        string tenants = TestDatabase.ConnectionString("Tenants"), a = TestDatabase.ConnectionString(), b = TestDatabase.ConnectionString(), old = TestDatabase.ConnectionString();
        TestDatabase.Execute(b, "UPDATE tPerson SET Id = 7 WHERE sPersonLogin = 'SYSTEM'");
        TestDatabase.Execute(old, "UPDATE tDbProperty SET sDbPropertyValue = '2' WHERE sDbPropertyName = 'DbVersion'");
        TestDatabase.Execute(tenants, "DELETE FROM tTenant");
        TestDatabase.Execute(tenants, "INSERT INTO tTenant (Organization, ConnectionString) VALUES ('A', @a), ('B', @b), ('Old', @old)", new { a, b, old });

        // Waits for two start lines, from A and B, because Old is refused at its version check and
        // starts no tasks.
        await this.RunHostUntil(new[] { "--ConnectionStrings:MimerexTenants=" + tenants }, 2, "task(s) started");

        Assert.Contains("Tenant 'A' initialised, system person 1.", this.log.Logs);
        Assert.Contains("Tenant 'B' initialised, system person 7.", this.log.Logs);
        Assert.Contains("Tenant 'Old' does not run: Database version 2 differs from the expected version 1.", this.log.Logs);
        Assert.Contains("Tenant 'B': database version checked.", this.log.Logs);
        Assert.Equal("Planners stopped, library disposed.", this.log.Logs.Last());
    }

    [Fact]
    public async Task Planner_StartsOnlyActivatedTasks_AndEveryModuleIsRefused()
    {
        // The first task is always activated, and the others depend on the Service Desk and Asset
        // Management activation checks.
        var tasks = new[] { new RecordingTask(() => true), new RecordingTask(() => RecordingTask.ServiceDesk), new RecordingTask(() => RecordingTask.AssetManagement) };
        string connectionString = TestDatabase.ConnectionString();
        var provider = TestDatabase.StartTenant(connectionString, configure: s =>
        {
            s.AddTransient<ITaskPlanner, TaskPlanner>();
            foreach (var task in tasks)
                s.AddSingleton<TaskBase>(task);
        });

        await provider.GetRequiredService<ITaskPlanner>().RunAsync(connectionString, "", CancellationToken.None);

        // Only the always-activated task runs, since no module is activated in the test database,
        // as the next check confirms.
        Assert.Equal(new[] { true, false, false }, tasks.Select(t => t.Started));
        var activation = provider.GetRequiredService<IActivationService>();
        Assert.All(Enum.GetValues<ModuleInfo.ModuleId>(), m => Assert.False(activation.IsModuleActivated(m)));
    }

    /// <summary>
    /// Records whether RunAsync was called, takes its activation answer from a delegate, and
    /// exposes the base class's two static activation checks.
    /// </summary>
    private class RecordingTask : TaskBase
    {
        private readonly Func<bool> isActivated;

        public RecordingTask(Func<bool> isActivated) : base(null) => this.isActivated = isActivated;

        public bool Started { get; private set; }

        public static bool ServiceDesk => IsSDActivated();

        public static bool AssetManagement => IsAMActivated();

        public override bool IsActivated() => this.isActivated();

        public override Task RunAsync(CancellationToken cancellationToken)
        {
            this.Started = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The overridden RunAsync never calls Action, so Action does nothing.
        /// </summary>
        public override Task Action(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
