using System;
using System.Threading.Tasks;
using AlnoVio.Core;

namespace AlnoVio.Cross
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Runs the task without awaiting it at the call site; a fault goes to the error handler
        /// instead of being lost.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }
    }

    public static class BoolExtensions
    {
        public static bool Invert(this bool value) => !value;
    }
}
