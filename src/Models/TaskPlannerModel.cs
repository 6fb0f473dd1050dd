/*
 * Pairs an ITaskPlanner with the System.Threading.Tasks.Task running it, and keeps both settable
 * so either can be replaced after construction.
 */
using Mimerex.Service.Tasks;

namespace Mimerex.Service.Models
{
    public class TaskPlannerModel
    {
        public ITaskPlanner TaskPlanner { get; set; }
        public System.Threading.Tasks.Task RunningTask { get; set; }

        public TaskPlannerModel(ITaskPlanner taskPlanner, System.Threading.Tasks.Task runningTask)
        {
            TaskPlanner = taskPlanner;
            RunningTask = runningTask;
        }
    }
}
