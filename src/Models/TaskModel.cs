/*
 * Pairs a TaskBase with the System.Threading.Tasks.Task that is running it, so the two can be
 * tracked together.
 */
using Mimerex.Service.Tasks;

namespace Mimerex.Service.Models
{
    public class TaskModel
    {
        public TaskBase Task { get; set; }

        public System.Threading.Tasks.Task RunningTask { get; set; }

        public TaskModel(TaskBase task, System.Threading.Tasks.Task runningTask)
        {
            Task = task;
            RunningTask = runningTask;
        }
    }
}
