using System.Threading;

namespace Core
{
    /// <summary>
    /// Tells whether one of the app's background jobs is running; the app marks a job as running
    /// when it starts and as done when it ends.
    /// </summary>
    public static class BackgroundJobManager
    {
        private static volatile bool _jobRunning;

        public static void SetProcessing(bool processing)
        {
            _jobRunning = processing;
        }

        /// <param name="waitUntilDone">When true, waits for a running job to end before answering.</param>
        public static bool IsProcessing(bool waitUntilDone)
        {
            while (waitUntilDone && _jobRunning) { Thread.Sleep(100); }
            return _jobRunning;
        }
    }
}
