/*
 * Tracks whether the viewer is hidden. While hidden, Pace stretches any interval under one second
 * to one second, so 100 ms becomes 1 s and 2 s stays 2 s. Showing the viewer again releases the
 * semaphore, which wakes a WaitAsync early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaVia.Client.Capture
{
    internal sealed class ViewerPresence
    {
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);
        private volatile bool _hidden;
        private static readonly TimeSpan HiddenInterval = TimeSpan.FromSeconds(1);

        public bool Hidden
        {
            get { return _hidden; }
            set
            {
                _hidden = value;
                // The semaphore holds at most one release; the catch handles two setters racing
                // past the count check.
                if (!value && _wake.CurrentCount == 0)
                {
                    try { _wake.Release(); } catch (SemaphoreFullException) { }
                }
            }
        }

        public TimeSpan Pace(TimeSpan interval)
        {
            return _hidden && interval < HiddenInterval ? HiddenInterval : interval;
        }

        public Task WaitAsync(TimeSpan time, CancellationToken ct)
        {
            return _wake.WaitAsync(time, ct);
        }
    }
}
