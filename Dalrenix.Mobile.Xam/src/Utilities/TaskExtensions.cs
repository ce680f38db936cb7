/*
 * Lets a caller drop a task without awaiting it by attaching an empty continuation that runs only
 * if the task faults.
 */
using System.Threading.Tasks;

namespace Dalrenix.Mobile.Xam.Utilities
{
    internal static class TaskExtensions
    {
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => {}, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
