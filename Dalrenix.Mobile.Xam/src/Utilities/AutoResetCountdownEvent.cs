/*
 * Wraps a CountdownEvent so it can be reused: when AddCount is called after the count has reached
 * zero, the event is re-armed instead of throwing. AddCount and Signal are serialized by one lock
 * so a re-arm cannot interleave with a signal. Wait and CurrentCount read the inner event without
 * taking the lock.
 */
using System;
using System.Threading;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public class AutoResetCountdownEvent
    {
        private CountdownEvent _countdownEvent;
        private readonly object signalLock = new object();

        public AutoResetCountdownEvent(int initialCount = 0)
        {
            CheckInitialCount(initialCount);
            _countdownEvent = new CountdownEvent(initialCount);
        }

        public int CurrentCount
        {
            get
            {
                return _countdownEvent.CurrentCount;
            }
        }

        /// <summary>
        /// TryAddCount fails once the count is already zero and the event is set, so
        /// Reset(signalCount) starts a new round at that count. For example, at 0, AddCount(2)
        /// leaves CurrentCount at 2 and Wait blocks again.
        /// </summary>
        public void AddCount(int signalCount = 1)
        {
            CheckSignalCount(signalCount);

            lock (signalLock)
            {
                if (!_countdownEvent.TryAddCount(signalCount))
                {
                    _countdownEvent.Reset(signalCount);
                }
            }
        }

        /// <summary>
        /// Returns true when this signal brings the count to zero. Signaling more than the
        /// remaining count throws from CountdownEvent.
        /// </summary>
        public bool Signal(int signalCount = 1)
        {
            CheckSignalCount(signalCount);
            lock (signalLock)
            {
                return _countdownEvent.Signal(signalCount);
            }
        }

        public void Wait()
        {
            _countdownEvent.Wait();
        }

        public void Wait(CancellationToken cancellationToken)
        {
            _countdownEvent.Wait(cancellationToken);
        }

        private void CheckSignalCount(int signalCount)
        {
            if (signalCount < 1)
                throw new ArgumentOutOfRangeException("signalCount must be positive");
        }

        private void CheckInitialCount(int initialCount)
        {
            if (initialCount < 0)
                throw new ArgumentOutOfRangeException("initialCount cannot be negative");
        }
    }
}
