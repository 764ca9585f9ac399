/*
 * Defines a WorkManager worker that stores the context and parameters it is built with; StartWork
 * returns null and OnStopped defers entirely to the base class.
 */
using Android.Content;
using AndroidX.Work;
using Google.Common.Util.Concurrent;

namespace AlnoVio.Cross.Droid.Alarm
{
    public class AlarmWorker : ListenableWorker
    {
        Context context;
        WorkerParameters workerParameters;

        public AlarmWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
            this.context = context;
            this.workerParameters = workerParameters;
        }

        public override IListenableFuture StartWork()
        {
            return null;
        }

        public override void OnStopped()
        {
            base.OnStopped();
        }
    }
}
