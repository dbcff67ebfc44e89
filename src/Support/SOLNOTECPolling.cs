/*
 * A repeating timer on its own thread: every interval it raises onTimedout, until Dispose.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// Raises onTimedout every given number of seconds.
    /// </summary>
    public class SOLNOTECPolling : IDisposable {
        /// <summary>Runs the timer thread below normal priority.</summary>
        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;

        readonly ManualResetEvent _stop = new ManualResetEvent(false);

        public void Start(int seconds) {
            var thread = new Thread(() => {
                while (!_stop.WaitOne(seconds * 1000)) {
                    try {
                        onTimedout?.Invoke();
                    } catch (Exception ex) {
                        onException?.Invoke("polling", ex);
                    }
                }
            });

            thread.IsBackground = true;
            thread.Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal;
            thread.Start();
        }

        public void Dispose() {
            _stop.Set();
        }
    }
}
