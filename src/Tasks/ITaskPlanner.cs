namespace Mimerex.Service.Tasks;

public interface ITaskPlanner
{
    /// <summary>
    /// Runs the tasks of one tenant until they end or the token is cancelled.
    /// </summary>
    Task RunAsync(string connectionString, string organization, CancellationToken cancellationToken);
}
