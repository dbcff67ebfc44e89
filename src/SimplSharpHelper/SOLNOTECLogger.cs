/*
 * Hands logged messages on to displayMessage while it is started.
 */
using System;

namespace SimplSharpHelper {
    /// <summary>
    /// A logger that can be started and stopped.
    /// </summary>
    public class SOLNOTECLogger {
        /// <summary>Receives each message logged while started.</summary>
        public Action<string> displayMessage;

        volatile bool _started;

        public void Start() {
            _started = true;
        }

        public void Stop() {
            _started = false;
        }

        public void Log(string message) {
            if (_started) {
                displayMessage?.Invoke(message);
            }
        }
    }
}
