// Stands in for ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask and ProgressDialog (ArcGIS Pro SDK).
// QueuedTask.Run runs its delegate on the thread pool, as Pro's main CIM thread would.
using System;
using System.Threading.Tasks;

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public static class QueuedTask
    {
        public static Task Run(Action action) => Task.Run(action);

        public static Task<T> Run<T>(Func<T> function) => Task.Run(function);

        public static Task Run(Func<Task> function) => Task.Run(function);

        public static Task<T> Run<T>(Func<Task<T>> function) => Task.Run(function);

        public static Task Run(Action action, TaskCreationOptions creationOptions) => Task.Factory.StartNew(action, creationOptions);

        public static Task<T> Run<T>(Func<T> function, TaskCreationOptions creationOptions) => Task.Factory.StartNew(function, creationOptions);

        public static Task<T> Run<T>(Func<Task<T>> function, TaskCreationOptions creationOptions) => Task.Factory.StartNew(function, creationOptions).Unwrap();
    }

    public class ProgressDialog
    {
        public ProgressDialog(string message, string cancelMessage, uint maxProgressValue, bool hideProgressBar)
        {
        }
    }
}
