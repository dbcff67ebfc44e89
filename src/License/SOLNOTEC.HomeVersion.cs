/*
 * Reads the controller firmware version by sending "ver" to the control system console and parsing
 * the reply, caching only a successful result. Both public methods call Resolve under _lock, so at
 * most one command runs at a time and the cached fields are read consistently.
 */
using Crestron.SimplSharp;
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;


namespace SOLNOTEC.License {
    /// <summary>
    /// Lazily resolves the Crestron firmware version string on first use
    /// (caching only a successful result; after three failed tries it retries
    /// at most once a minute) by sending the CLI "ver" command, then reports
    /// whether the firmware is at least a given major/minor.
    /// </summary>
    public static class SOLNOTECHomeVersion {
        /// <summary>Console logging hook.</summary>
        public static Action<string> onConsole;
        /// <summary>Exception logging hook.</summary>
        public static Action<string, Exception> onException;
        static int _major;
        static int _minor;
        /// <summary>
        /// _attempts counts tries; after three, _lastAttempt (in TickCount milliseconds) limits
        /// retries to one a minute.
        /// </summary>
        static int _attempts;
        static int _lastAttempt;
        static readonly object _lock = new object();
        static string _version = string.Empty;

        /// <summary>
        /// Returns the Crestron firmware version string, resolving and
        /// caching it on first call. Returns an empty string if it could not
        /// be determined (e.g. simulator).
        /// </summary>
        public static string version() {
            onConsole?.Invoke("version#");

            lock (_lock) {
                Resolve();

                return _version;
            }
        }

        /// <summary>
        /// Returns unknown when the version could not be read; e.g. with major 2 and minor 5
        /// cached, atLeast(2, 4) is true and atLeast(3, 0) is false.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false) {
            onConsole?.Invoke($"atLeast {{{major} {minor}}}");

            lock (_lock) {
                Resolve();

                if (_version == string.Empty) {
                    return unknown;
                }

                return _major > major || (_major == major && _minor >= minor);
            }
        }

        static void Resolve() {
            if (_version != string.Empty) {
                return;
            }

            // The first three failures allow a retry on every call; after that, a call within
            // 60000 ms of the last try returns without sending.
            if (_attempts >= 3 && (Environment.TickCount - _lastAttempt) < 60000) {
                return;
            }

            _attempts++;
            _lastAttempt = Environment.TickCount;

            onConsole?.Invoke($"_run {_attempts}");

            try {
                var result = string.Empty;
                var send = CrestronConsole.SendControlSystemCommand("ver", ref result);

                var m = FindMatch(result);

                onConsole?.Invoke($"ver {{{send} {m.Success}}}");

                // No match leaves _version empty, so a later call tries again.
                if (!m.Success) {
                    return;
                }

                // Group 1 is the whole version and groups 2 and 3 its first and second numbers; a
                // number too large for int throws and is reported through onException as "global".
                _major = int.Parse(m.Groups[2].Value);
                _minor = int.Parse(m.Groups[3].Value);

                _version = m.Groups[1].Value;
            } catch (Exception ex) {
                onException?.Invoke("global", ex);
            }
        }

        static Match FindMatch(string reply) {
            onConsole?.Invoke("findMatch");

            var m = Match.Empty;

            // Tries "CCS" first and uses "CEN" only if that fails; a null reply is matched as
            // empty text and yields a failed match.
            foreach (var prefix in new string[] { "CCS", "CEN" }) {
                m = Regex.Match(reply ?? String.Empty, Regex.Escape(prefix) + @" e.g. ((\d+)\.(\d+)\.\d+\.\d+) [a-zA-Z]+");

                if (m.Success) {
                    break;
                }
            }

            return m;
        }
    }
}
