using System;
using System.Threading.Tasks;

namespace GalteVan.Core.Controllers;

public static class TaskExtensions
{
    /// <summary>
    /// Lets a task run without awaiting it. A fault is written to the log instead of being lost or
    /// crashing the caller; a cancelled task is ignored.
    /// </summary>
    public static void FireAndForget(this Task task)
    {
        if (task == null)
        {
            return;
        }

        task.ContinueWith(
            completed => LogController.Print("Background task failed: " + completed.Exception?.GetBaseException().Message, true),
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }
}
