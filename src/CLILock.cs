/*
 * Holds a Monitor lock on a given object from construction until Dispose, so a using block can
 * scope a critical section.
 */
using System;
using System.Threading;


namespace TelraVo {
    public class CLILock : IDisposable
    {
        public CLILock(object pObject) {
            m_pObject = pObject;
            // The lock is taken in the constructor and can block there. Dispose must run once, on
            // the same thread, because Monitor.Exit throws when that thread does not hold the
            // lock.
            Monitor.Enter(m_pObject);
        }

        private void Release() {
            Monitor.Exit(m_pObject);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                Release();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private object m_pObject;
    }
}
