/*
 * Base of a controller: its identity, link state and callbacks. Setting onConsole hands the hook to
 * the controller's own parts through wireConsole and to each of its consoleDevices.
 */
namespace SOLNOTEC.BaseClass
{
    #region Headers

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion Headers

    /// <summary>
    /// Represents a controller that announces devices.
    /// </summary>
    public class SOLNOTECConsoleActions : IDisposable
    {
        private Action<string> m_onConsole;

        /// <summary>
        /// Console logging hook, also handed to the parts and devices of the controller.
        /// </summary>
        public Action<string> onConsole
        {
            get => m_onConsole;
            set
            {
                m_onConsole = value;
                wireConsole(value);
                foreach (var device in consoleDevices)
                    device.onConsole = value;
            }
        }

        public Action<string, Exception> onException;
        public Action onInvalidIP;
        /// <summary>Opens a batch of added devices.</summary>
        public Action onBegin;
        public Action<SOLNOTECBaseDevice> onAdd;
        /// <summary>Closes a batch of added devices.</summary>
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public bool isTesting { get; set; }
        public string Address { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool isLinked { get; protected set; }
        public bool isOnline { get; protected set; }

        /// <summary>
        /// Routes the events of the controller's own parts to the console.
        /// </summary>
        protected virtual void wireConsole(Action<string> console)
        {
        }

        /// <summary>
        /// The devices that share the console hook.
        /// </summary>
        protected virtual IEnumerable<SOLNOTECBaseDevice> consoleDevices => Enumerable.Empty<SOLNOTECBaseDevice>();

        /// <summary>
        /// Releases the controller; the base holds nothing to release.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
