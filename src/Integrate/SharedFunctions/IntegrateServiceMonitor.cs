using System.Threading;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// One per process. The service threads wait on LockObject and leave once StopThreads is set.
    /// </summary>
    public sealed class IntegrateServiceMonitor
    {
        private volatile bool _stopThreads;

        public static IntegrateServiceMonitor Instance { get; } = new IntegrateServiceMonitor();

        public object LockObject { get; } = new object();

        public bool StopThreads => _stopThreads;

        public void Initialize()
        {
            lock (LockObject)
            {
                _stopThreads = false;
            }
        }

        /// <summary>
        /// Sets StopThreads and wakes every thread waiting on LockObject.
        /// </summary>
        public void NotifyAllThreads()
        {
            lock (LockObject)
            {
                _stopThreads = true;
                Monitor.PulseAll(LockObject);
            }
        }
    }
}
