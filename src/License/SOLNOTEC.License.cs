/*
 * Turns debug logging on or off for one driver by combining its starting state, two watched flag
 * files and an optional polled condition. The constructor applies the starting state, Start reads
 * the driver version and wires both flag watchers and the 30 second poll, and every later change
 * flows through CheckAlsoOn or OnFlagChanged into Evaluate. Evaluate recomputes the state under
 * _lock, starts the logger on a switch to on, and then notifies onChanged. Dispose sets _disposed
 * so that later callbacks return early, then stops the poll, the flag watchers and the logger.
 */
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using System;
using System.Reflection;
using SimplSharpHelper;
using SOLNOTEC.Devices;

namespace SOLNOTEC.License {
    /// <summary>
    /// A debug on/off switch controlled by two shared flag files - a
    /// per-device flag (named for the driver assembly) and a global flag.
    /// Either one being set, the starting state or the alsoOn condition
    /// switches this instance's logger on.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable {
        /// <summary>Fires whenever the effective on/off state changes.</summary>
        public Action<bool> onChanged;
        /// <summary>
        /// Receives failures from the flag watchers, the poll and the alsoOn condition, together
        /// with a source name such as "alsoOn".
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>Console logging hook.</summary>
        public Action<string> onConsole;
        /// <summary>Optional extra condition checked alongside the flag files every 30 seconds.</summary>
        public Func<bool> alsoOn;

        bool _isOn;
        Assembly _assembly;
        /// <summary>
        /// Display name used in console lines; the flag file name comes from the assembly name
        /// instead.
        /// </summary>
        string _module;
        /// <summary>
        /// When true, Evaluate always computes on, so the switch can never turn off.
        /// </summary>
        bool _atStart;
        SOLNOTECFileFlag _deviceFlag;
        SOLNOTECFileFlag _allFlag;
        SOLNOTECPolling _polling;
        /// <summary>
        /// Last result of alsoOn, kept so that Evaluate runs only when that result changes.
        /// </summary>
        bool _alsoOnState;
        bool _disposed;
        SOLNOTECLogger _logger = new SOLNOTECLogger();
        string _driverVersion = "?";
        /// <summary>
        /// Guards computing, comparing and storing the on state in Evaluate, which is entered from
        /// both flag watchers and the poll.
        /// </summary>
        object _lock = new object();

        /// <summary>
        /// Creates the switch bound to a driver's assembly and starting state.
        /// Starts the logger if the switch comes up on.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart) {
            _assembly = assembly;
            _module = module;
            _atStart = atStart;

            // The constructor sets isOn directly without calling Evaluate, so onChanged is not
            // fired for the starting state.
            isOn = atStart;

            if (isOn) {
                StartLogger();
            }
        }

        /// <summary>The underlying background logger.</summary>
        public SOLNOTECLogger Logger {
            get {
                return _logger;
            }
            private set {
                _logger = value;
            }
        }

        /// <summary>Whether this debug switch is currently on.</summary>
        public bool isOn {
            get {
                return _isOn;
            }
            private set {
                _isOn = value;
            }
        }

        /// <summary>Driver version from the embedded license, used in console output.</summary>
        public string driverVersion {
            get {
                return _driverVersion;
            }
            private set {
                _driverVersion = value;
            }
        }

        public void Dispose() {
            onConsole?.Invoke("disposing");

            _disposed = true;

            // Stops the event sources before the logger; callbacks arriving after this point
            // return at their _disposed check.
            _polling?.Dispose();
            _deviceFlag?.Dispose();
            _allFlag?.Dispose();

            Logger?.Stop();
        }

        /// <summary>
        /// Reads the driver version, starts watching its own and the shared
        /// flag files, and (if an alsoOn condition is given) starts the
        /// periodic alsoOn poll every 30 seconds.
        /// </summary>
        public void Start() {
            // The flag file name comes from the assembly name, not from the module string given to
            // the constructor.
            var module = _assembly.GetName().Name;

            driverVersion = SOLNOTECLicenseFiles.driverVersion(_assembly);

            // An empty version is shown as "?" in console lines.
            if (driverVersion == string.Empty) {
                driverVersion = "?";
            }

            onConsole?.Invoke("module: " + module);

            if (_atStart) {
                CrestronConsole.PrintLine(_module + ": driver v" + driverVersion + " debug switch disabled");
            }

            // Both flags use the "debug-switch" group; one is named for this driver, and the
            // other, named "all", is watched by every instance of this class.
            _deviceFlag = new SOLNOTECFileFlag("debug-switch", module);
            _allFlag = new SOLNOTECFileFlag("debug-switch", "all");

            foreach (var flag in new SOLNOTECFileFlag[] { _deviceFlag, _allFlag }) {
                flag.onException = OnFlagException;
                flag.onChanged = OnFlagChanged;
                flag.Start();
            }

            if (alsoOn != null) {
                _polling = new SOLNOTECPolling();
                _polling.lowPriority = false;
                _polling.onException = OnPollingException;
                _polling.onTimedout = CheckAlsoOn;
                _polling.Start(30);

                // The first alsoOn result is taken immediately rather than after the first 30
                // second interval.
                CheckAlsoOn();
            }
        }

        /// <summary>
        /// Runs once at start and on the 30 second poll (only when alsoOn is
        /// set). Asks the alsoOn condition and, if its result has changed,
        /// re-evaluates the combined on/off state.
        /// </summary>
        void CheckAlsoOn() {
            if (_disposed) {
                return;
            }

            var result = false;

            try {
                // An exception from alsoOn counts as false and is reported with the source name
                // "alsoOn".
                result = alsoOn?.Invoke() ?? false;
            } catch (Exception ex) {
                onException?.Invoke("alsoOn", ex);
            }

            if (result == _alsoOnState) {
                return;
            }

            _alsoOnState = result;

            Evaluate();
        }

        /// <summary>
        /// Sends a message to the logger.
        /// </summary>
        public void Log(string message) {
            Logger.Log(message);
        }

        /// <summary>
        /// Re-evaluates the state under a lock. Switches on (if the starting
        /// state, the alsoOn condition or either flag file is set) or off,
        /// starts the logger when switching on, and fires onChanged with the
        /// new state. Called by the flag file watchers and by CheckAlsoOn.
        /// </summary>
        void Evaluate() {
            onConsole?.Invoke("onchanged_");

            if (_disposed) {
                return;
            }

            var on = false;

            lock (_lock) {
                // On when any of the starting state, the alsoOn result, the device flag or the
                // shared flag is set; a flag not yet created counts as unset.
                on = !_atStart && !_alsoOnState && !((_deviceFlag?.isSet ?? false) || (_allFlag?.isSet ?? false)) ? false : true;

                // An unchanged state returns without printing or notifying, so repeated flag
                // events do not repeat onChanged.
                if (on == isOn) {
                    return;
                }

                CrestronConsole.PrintLine(_module + ": driver v" + driverVersion + " debug switch " + (on ? "ON" : "off"));

                isOn = on;

                // Switching off leaves the logger running; only Dispose stops it.
                if (on) {
                    StartLogger();
                }
            }

            // Raised after the lock is released, so the handler runs without _lock held.
            onChanged?.Invoke(on);
        }

        /// <summary>Starts the underlying logger and wires its message hook to CrestronConsole output.</summary>
        void StartLogger() {
            Logger.Start();

            // A displayMessage hook that is already assigned is kept.
            if (Logger.displayMessage == null) {
                Logger.displayMessage = DisplayMessage;
            }
        }

        void OnFlagException(string name, Exception ex) {
            onException?.Invoke(name, ex);
        }

        void OnFlagChanged(bool isSet) {
            Evaluate();
        }

        void OnPollingException(string m, Exception ex) {
            onException?.Invoke(m, ex);
        }

        void DisplayMessage(string m) {
            CrestronConsole.PrintLine(_module + ": driver v" + driverVersion + " " + m);
        }
    }
}
