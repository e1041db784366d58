/*
 * Wraps a named system semaphore: Create opens or creates it, Lock waits on it and Release frees
 * one count, and each of them turns any exception into false. Until Create succeeds, the field is
 * null, so Lock and Release answer false.
 */
using System.Security.AccessControl;
using System.Threading;

namespace Siemens.VirtualCommisioning.Utilities
{
    //! named system semaphore; each call answers false where it fails
    public class VCSemaphore
    {
        private readonly string _name;
        private Semaphore _semaphore;

        public VCSemaphore(string name)
        {
            _name = name;
        }

        public bool Create(int initialCount, int maximumCount, SemaphoreSecurity semaphoreSecurity)
        {
            try
            {
                bool createdNew;
                // If a semaphore with this name already exists, it is opened and the given counts
                // do not apply to it.
                _semaphore = new Semaphore(initialCount, maximumCount, _name, out createdNew, semaphoreSecurity);
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public bool Release()
        {
            try
            {
                // Releasing past maximumCount throws SemaphoreFullException, which gives false.
                _semaphore.Release();
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        //! timeout in milliseconds, Timeout.Infinite waits for ever
        public bool Lock(int timeout)
        {
            try
            {
                // A timeout also gives false, the same answer as an error.
                return _semaphore.WaitOne(timeout);
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
