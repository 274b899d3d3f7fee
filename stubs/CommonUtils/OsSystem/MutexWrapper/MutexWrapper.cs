// Stand-in for the CommonUtils library's OsSystem.MutexWrapper part: wrapper over System.Threading.Mutex.
using System;
using System.Threading;

namespace CommonUtils.OsSystem.MutexWrapper
{
    public interface IMutexWrapper : IDisposable
    {
        bool WaitOne(int millisecondsTimeout);

        void ReleaseMutex();
    }

    public class MutexWrapper : IMutexWrapper
    {
        private readonly Mutex m_mutex;

        public MutexWrapper(bool initiallyOwned, string name)
        {
            m_mutex = new Mutex(initiallyOwned, name);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            return m_mutex.WaitOne(millisecondsTimeout);
        }

        public void ReleaseMutex()
        {
            m_mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            m_mutex.Dispose();
        }
    }
}
