// Stand-ins for the vendor's threading helpers.
using System.Threading;
using Talrotro.OfficeTools.Infrastructure.Common.Contracts;

namespace Talrotro.Util.Threading
{
    public class BinaryAtomicVariable
    {
        private int _value;

        public BinaryAtomicVariable(int value)
        {
            _value = value;
        }

        /// <summary>
        /// Sets the variable and answers whether it was set already.
        /// </summary>
        public bool Set()
        {
            return Interlocked.Exchange(ref _value, 1) != 0;
        }
    }

    /// <summary>
    /// Posts callbacks through the synchronization context of the thread that called Run.
    /// </summary>
    public class SyncContext : ISyncContext
    {
        private SynchronizationContext _context;

        public void Run(bool ownThread)
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public void Post(SendOrPostCallback callback, object state)
        {
            _context.Post(callback, state);
        }
    }
}
