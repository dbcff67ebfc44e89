/*
 * Reads a meter feed over TCP, cuts the byte stream into telegrams running from '/' to the line
 * end after '!', and turns each telegram that parses with a good CRC into grid import, grid
 * export, up to three phase sensors and one gas sensor. Link callbacks reach oOnRx, which frames
 * under m_lockObject. Each frame then goes to processTelegram and applyTelegram, which update
 * sensor values under the same lock and raise the add, update and telegram callbacks outside it.
 * Link must run first because it sets m_listening. UnLink, a disconnect or a receive gap marks the
 * sensors unavailable, and sends for changed sensors are spaced by updateSeconds.
 */
namespace SOLNOTEC.Devices
{
    #region Headers

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using Crestron.SimplSharp;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    #endregion Headers

    /// <summary>
    /// Represents a CPLLCDSMR.
    /// </summary>
    public class CPLLCDSMR : SOLNOTECConsoleActions
    {
        #region SOLNOTEC SIMPL+ Mapping

        /// <summary>
        /// Gets or sets the cPort.
        /// </summary>
        /// <value>The cPort.</value>
        public const int cPort = 8088;

        /// <summary>
        /// The manufacturer reported for the sensors.
        /// </summary>
        public const string cManufacturer = "DSMR";

        /// <summary>
        /// Replaced only by Link, which falls back to cPort for port 0 or any value outside 1 to
        /// 65535.
        /// </summary>
        private int m_Port = cPort;

        /// <summary>
        /// Gets the port that the device is linked to.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get => m_Port; private set => m_Port = value; }

        /// <summary>
        /// Compared in pollSensor: a sensor sent less than this many seconds ago is held in
        /// m_deferred instead of being sent. Zero lets every changed sensor through at once.
        /// </summary>
        private int m_updateSeconds = 5;

        /// <summary>
        /// The minimum update interval (seconds) for feedback.
        /// </summary>
        /// <value>The update seconds.</value>
        public int updateSeconds { get => m_updateSeconds; set => m_updateSeconds = value; }

        /// <summary>
        /// Read by Link to size the link heartbeat and by oOnRx for the receive gap, both with a
        /// floor of 10 seconds. A new value reaches the heartbeat only at the next Link.
        /// </summary>
        private int m_silenceSeconds = 60;

        /// <summary>
        /// The seconds of sustained serial silence before setting all sensors unavailable.
        /// </summary>
        /// <value>The silence seconds.</value>
        public int silenceSeconds { get => m_silenceSeconds; set => m_silenceSeconds = value; }

        /// <summary>
        /// Represents the meter identification string.
        /// </summary>
        private string m_Identification = string.Empty;

        /// <summary>
        /// Gets the meter identification string.
        /// </summary>
        /// <value>The identification.</value>
        public string Identification { get => m_Identification; private set => m_Identification = value; }

        /// <summary>
        /// Represents the DSMR version string.
        /// </summary>
        private string m_Version = string.Empty;

        /// <summary>
        /// Gets the DSMR version string.
        /// </summary>
        /// <value>The version.</value>
        public string Version { get => m_Version; private set => m_Version = value; }

        /// <summary>
        /// Keeps the last positive tariff, so a telegram with a tariff of 0 or below leaves it
        /// unchanged.
        /// </summary>
        private int m_Tariff;

        /// <summary>
        /// Gets the active tariff register.
        /// </summary>
        /// <value>The tariff register.</value>
        public int Tariff { get => m_Tariff; private set => m_Tariff = value; }

        /// <summary>
        /// Stays -1 until a telegram reports a count of zero or more; a later negative count leaves
        /// the last value in place.
        /// </summary>
        private long m_PowerFailures = -1;

        /// <summary>
        /// Gets the number of power failures.
        /// </summary>
        /// <value>The power failures.</value>
        public long PowerFailures { get => m_PowerFailures; private set => m_PowerFailures = value; }

        /// <summary>
        /// Created on the first telegram carrying import power or energy and kept for the life of
        /// the instance, across Link and UnLink.
        /// </summary>
        private DSMRSensor m_GridImport;

        /// <summary>
        /// Gets the GridImport.
        /// </summary>
        /// <value>The GridImport.</value>
        public DSMRSensor GridImport { get => m_GridImport; private set => m_GridImport = value; }

        private DSMRSensor m_GridExport;

        /// <summary>
        /// Gets the GridExport.
        /// </summary>
        /// <value>The GridExport.</value>
        public DSMRSensor GridExport { get => m_GridExport; private set => m_GridExport = value; }

        /// <summary>
        /// Holds phase1 to phase3 in the order they first appear, filled inside the lock by
        /// applyTelegram.
        /// </summary>
        private readonly List<DSMRSensor> m_Phases = new List<DSMRSensor>();

        /// <summary>
        /// Gets the Phases.
        /// </summary>
        /// <value>The Phases.</value>
        public List<DSMRSensor> Phases
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate it while the
                // receive path adds phases.
                lock (m_lockObject)
                    return m_Phases.ToList();
            }
        }

        /// <summary>
        /// Created on the first telegram with a gas total; its total and usage-today flags are set
        /// once, at creation.
        /// </summary>
        private DSMRSensor m_Gas;

        /// <summary>
        /// Gets the Gas.
        /// </summary>
        /// <value>The Gas.</value>
        public DSMRSensor Gas { get => m_Gas; private set => m_Gas = value; }

        /// <summary>
        /// Counts telegrams that parsed but failed the CRC check since the last Link; frames that
        /// fail to parse are not counted.
        /// </summary>
        private long m_badTelegrams;

        /// <summary>
        /// Gets the badTelegrams.
        /// </summary>
        /// <value>The badTelegrams.</value>
        public long badTelegrams { get => m_badTelegrams; private set => m_badTelegrams = value; }

        #endregion SOLNOTEC SIMPL+ Mapping

        #region FIELDS

        /// <summary>
        /// Guards the receive buffer, the sensor list and the poll state. C# lock is reentrant, so
        /// pollSensor and GetSensors can take it again from inside applyTelegram and setSensors.
        /// </summary>
        private readonly object m_lockObject = new object();
        private readonly SOLNOTECTcp m_Link = new SOLNOTECTcp { autoReconnect = true };

        /// <summary>
        /// Holds the Latin-1 text of bytes not yet framed, bounded at 16384 characters in oOnRx.
        /// </summary>
        private readonly StringBuilder m_rxBuffer = new StringBuilder();
        /// <summary>
        /// IDs of sensors already announced through onAdd. Never cleared, so each sensor is added
        /// once per instance, and setSensors raises updates only for these IDs.
        /// </summary>
        private readonly HashSet<string> m_initialized = new HashSet<string>();
        /// <summary>
        /// Sensors with changes not yet sent because pollSensor held them back. They are retried on
        /// every applied telegram and dropped when the sensor changes availability.
        /// </summary>
        private readonly HashSet<DSMRSensor> m_deferred = new HashSet<DSMRSensor>();
        /// <summary>
        /// Last send time, in UTC, per sensor ID, used by pollSensor; removing an entry lets the
        /// next check pass at once.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_lastPoll = new Dictionary<string, DateTime>();

        /// <summary>
        /// Set by Link and cleared by UnLink and Dispose; while it is false, received bytes are
        /// discarded and parsed telegrams are not applied.
        /// </summary>
        private volatile bool m_listening;
        private volatile bool m_isDisposing;

        /// <summary>
        /// Local date the gas baseline belongs to; MinValue forces a new baseline on the next gas
        /// reading.
        /// </summary>
        private DateTime m_lastMeterDay = DateTime.MinValue;
        /// <summary>
        /// Gas total at the first gas telegram of the current day, subtracted from later totals to
        /// give usage today.
        /// </summary>
        private double m_gasBaseline;
        /// <summary>
        /// UTC time of the last applied telegram, the reference point for the receive gap check.
        /// </summary>
        private DateTime m_lastTelegram = DateTime.UtcNow;
        /// <summary>
        /// Set once a receive gap has been reported, so the sensors go offline only once per gap;
        /// cleared by each applied telegram and by Link.
        /// </summary>
        private bool m_silenceReported;

        #endregion FIELDS

        #region CONSTRUCTORS

        /// <summary>
        /// Initializes a new instance of the <see cref="CPLLCDSMR"/> class.
        /// </summary>
        public CPLLCDSMR()
        {
            // Routes link callbacks to this instance: received bytes go to oOnRx, and connection
            // changes go to oOnConnected and oOnDisconnected.
            m_Link.onException = (m, e) => OnException(m, e);
            m_Link.onInvalidAddress = OnInvalidIP;
            m_Link.onConnected = oOnConnected;
            m_Link.onDisconnected = oOnDisconnected;
            m_Link.onRx = oOnRx;
            m_Link.traceRx = false;
            m_Link.onHeartbeat = oOnHeartbeat;
        }

        #endregion CONSTRUCTORS

        #region OVERRIDES

        /// <summary>
        /// override here to force the results
        /// </summary>
        /// <remarks>The inherited method is callable on its own, if you need to check the inherited value, such as in a Wrapper class, just call "base.ToString();"</remarks>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("DSMRSensor(Address:{0} Port:{1})", Address, Port);
        }

        #endregion OVERRIDES

        #region DELEGATES
        #endregion DELEGATES

        #region EVENTS

        /// <summary>
        /// Callback to inform of an incoming telegram.
        /// </summary>
        public Action<CPLLCDSMR> onTelegram;

        #endregion EVENTS

        #region EVENT MANAGEMENT

        /// <summary>
        /// Subscribes to all events. Routing them to the log console.
        /// </summary>
        protected override void wireConsole(Action<string> console)
        {
            onConsole?.Invoke($"CPLLCDSMR.wireConsole(isTesting:{isTesting})");
            m_Link.onConsole = console;
        }

        #endregion EVENT MANAGEMENT

        #region FUNCTIONS

        /// <summary>
        /// Gets the consoleDevices in a collection.
        /// </summary>
        /// <value>The consoleDevices.</value>
        protected override IEnumerable<SOLNOTECBaseDevice> consoleDevices
        {
            // Builds a new list on each read, in the order import, export, phases, gas.
            get => GetSensors();
        }

        /// <summary>
        /// Links to the DSMR meter feed.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The TCP port. <c>0</c> uses <see cref="cPort"/>.</param>
        /// <returns><c>true</c> if the link was started.</returns>
        public bool Link(string host, int port = 0)
        {
            onConsole?.Invoke($"CPLLCDSMR.Link(host:{host} port:{port})");
            try
            {
                // Returns false once Dispose has started.
                if (m_isDisposing)
                    return false;

                // A null or blank host raises onInvalidIP and returns false without touching the
                // current link.
                var sHost = (host ?? string.Empty).Trim();
                if (sHost.Length == 0)
                {
                    onInvalidIP?.Invoke();
                    return false;
                }
                // Example: port 0 or 70000 gives 8088, while port 1234 stays 1234.
                var iPort = port > 0 && port <= 65535 ? port : cPort;

                // Drops the previous link and marks the known sensors offline before the new
                // address is set, so they stay offline until a telegram from the new feed arrives.
                m_Link.UnLink();
                setSensors(false);

                // Resets framing, poll and gas state. m_lastTelegram restarts the receive gap from
                // now, and m_lastMeterDay forces a new gas baseline, so usage today restarts from
                // the first gas reading after this call.
                lock (m_lockObject)
                {
                    this.Address = sHost;
                    this.Port = iPort;
                    m_listening = true;
                    badTelegrams = 0;
                    m_rxBuffer.Clear();
                    m_lastPoll.Clear();
                    m_deferred.Clear();
                    m_lastMeterDay = DateTime.MinValue;
                    m_lastTelegram = DateTime.UtcNow;
                    m_silenceReported = false;
                }

                // Splits silenceSeconds between the heartbeat interval and timeout, each with a
                // floor of 10. Example: 60 gives 30 and 30, 61 gives 30 and 31, and 15 gives 10
                // and 10.
                m_Link.heartbeatInterval = Math.Max(10, silenceSeconds / 2);
                m_Link.heartbeatTimeout = Math.Max(10, silenceSeconds - silenceSeconds / 2);

                var bListen = m_Link.Link(this.Address, this.Port, true);

                onConsole?.Invoke($"CPLLCDSMR.Link(bListen:{bListen})");
                return bListen;
            }
            catch (Exception ex)
            {
                // Any exception is reported and the method returns false.
                onException?.Invoke("DSMRSensor.Link", ex);
            }
            return false;
        }

        /// <summary>
        /// UnLinks from the device.
        /// </summary>
        public void UnLink()
        {
            onConsole?.Invoke($"CPLLCDSMR.UnLink()");
            // Cleared first, so a receive callback still running finds it false in applyTelegram
            // and applies nothing more.
            m_listening = false;
            m_Link.UnLink();
            // setSensors raises onUpdate only for announced sensors that were available.
            setSensors(false);
        }

        /// <summary>
        /// Releases this instance.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"CPLLCDSMR.Dispose()");
            try
            {
                // prevent crashing
                m_isDisposing = true;

                // clear private
                m_listening = false;
                m_Link.UnLink();
                m_Link.Dispose();

                // Sensors are marked unavailable directly here, so unlike setSensors no onUpdate
                // is raised during disposal.
                lock (m_lockObject)
                {
                    // clear sensor state
                    foreach (var sensor in GetSensors())
                        sensor.isAvailable = false;

                    isLinked = false;
                    isOnline = false;
                }
            }
            catch (Exception ex) { OnException("DSMRSensor.Dispose", ex); }

            // base.Dispose runs even when the cleanup above throws, because that exception is
            // caught and reported.
            base.Dispose();
        }

        #endregion FUNCTIONS

        #region SERIAL

        /// <summary>
        /// Processes received bytes. Accumulates them and forwards framed telegrams.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        void oOnRx(byte[] buffer)
        {
            onConsole?.Invoke($"CPLLCDSMR.oOnRx(buffer:{buffer?.Length ?? 0})");
            // Bytes arriving before Link, after UnLink or during Dispose are dropped without being
            // buffered.
            if (m_isDisposing || !m_listening) return;
            if (buffer == null || buffer.Length == 0) return;

            // Complete frames are collected under the lock and parsed only after it is released.
            var frames = new List<string>();
            // Latin-1 (ISO-8859-1) maps each byte from 0 to 255 to exactly one char, so frame
            // text keeps the byte values as sent.
            lock (m_lockObject)
            {
                // bytes pass through unchanged, full range, no trimming
                m_rxBuffer.Append(Encoding.Latin1.GetString(buffer));

                // Each pass cuts one frame from '/' to the first '\n' after the next '!'. Example:
                // "xx/A...!1A2B\r\n/B" yields "/A...!1A2B\r\n" and leaves "/B", and the text
                // before '/' is removed together with the frame.
                while (true)
                {
                    var text = m_rxBuffer.ToString();
                    var start = text.IndexOf('/');
                    if (start < 0)
                    {
                        // no header yet. Bounded, so a binary stream cannot grow forever.
                        if (m_rxBuffer.Length > 16384)
                            m_rxBuffer.Clear();
                        break;
                    }

                    // Searches for '!' only after the header, so a '!' in leading noise is
                    // ignored.
                    var end = text.IndexOf('!', start);
                    if (end < 0)
                    {
                        // header without completion, keep from the header on
                        if (start > 0)
                            m_rxBuffer.Remove(0, start);
                        // A started frame that grows past 16384 characters without a '!' is
                        // discarded whole, header included.
                        if (m_rxBuffer.Length > 16384)
                            m_rxBuffer.Clear();
                        break;
                    }

                    // the CRC and the line end belong to the telegram. A partial one stays for the next packet.
                    var lf = text.IndexOf('\n', end);
                    // The incomplete frame stays in the buffer, and the next packet rescans it
                    // from the start.
                    if (lf < 0)
                        break;
                        
                    frames.Add(text.Substring(start, lf - start + 1));
                    m_rxBuffer.Remove(0, lf + 1);
                }
            }

            // A failure in one frame does not stop the next, since processTelegram catches its own
            // exceptions.
            foreach (var frame in frames)
                processTelegram(frame);

            // receive timeout. No telegram for a while, assume the meter went away.
            var bTimeout = false;
            // Runs at the end of each receive callback and reports once per gap, with a floor of
            // 10 seconds. Example: with silenceSeconds 60, a last telegram 75 seconds ago marks
            // the sensors offline; with silenceSeconds 5 the wait is 10 seconds.
            lock (m_lockObject)
            {
                if (!m_silenceReported && (DateTime.UtcNow - m_lastTelegram).TotalSeconds >= Math.Max(10, silenceSeconds))
                {
                    m_silenceReported = true;
                    bTimeout = true;
                }
            }
            if (bTimeout)
            {
                onConsole?.Invoke($"CPLLCDSMR.oOnRx(timeout:{silenceSeconds})");
                setSensors(false);
            }
        }

        /// <summary>
        /// Processes a complete framed telegram. Checks the CRC and applies the values.
        /// </summary>
        /// <param name="frame">The frame.</param>
        void processTelegram(string frame)
        {
            onConsole?.Invoke($"CPLLCDSMR.processTelegram(frame:{frame.Length})");
            DSMRTelegram telegram;
            try
            {
                telegram = DSMRTelegram.Parse(frame);
                if (telegram == null) return; // did not parse, not a DSMR telegram

                // A frame with a bad CRC is counted and dropped, leaving all sensor state as it
                // was.
                if (!telegram.crcGood)
                {
                    badTelegrams = badTelegrams + 1;
                    onConsole?.Invoke($"CPLLCDSMR.processTelegram(CRC mismatch, sent:{telegram.crcSent} computed:{telegram.crcFound} bad:{badTelegrams})");
                    return;
                }
                applyTelegram(telegram);
            }
            catch (Exception ex)
            {
                onException?.Invoke("DSMRSensor.processTelegram", ex);
            }
        }

        /// <summary>
        /// Applies a checked DSMR telegram.
        /// </summary>
        /// <param name="telegram">The telegram.</param>
        void applyTelegram(DSMRTelegram telegram)
        {
            onConsole?.Invoke($"CPLLCDSMR.applyTelegram(telegram:{telegram.Identification} {telegram.Version})");
            var added = new List<DSMRSensor>();
            var poll = new List<DSMRSensor>();
            var updates = new List<DSMRSensor>();
            var polled = new HashSet<DSMRSensor>();
            var begin = false;

            // Everything up to the callbacks runs under the lock, so setSensors and the Phases
            // copy see either a whole telegram applied or none of it.
            lock (m_lockObject)
            {
                // A telegram framed before UnLink is discarded here.
                if (!m_listening)
                    return;

                Model = telegram.Model;

                Identification = telegram.Identification;
                // An empty equipment id keeps the previous serial number.
                if (telegram.EquipmentId != string.Empty)
                    SerialNumber = telegram.EquipmentId;

                Version = telegram.Version;

                if (telegram.Tariff > 0)
                    Tariff = telegram.Tariff;
                if (telegram.PowerFailures >= 0)
                    PowerFailures = telegram.PowerFailures;

                // kept grid sensors
                if (telegram.ImportKW != null || telegram.ImportKWh != null)
                {
                    if (GridImport == null)
                        GridImport = New("gridImport", "Grid Import");
                    applyMeter(GridImport, telegram.ImportKW, telegram.ImportKWh);
                    // Power arrives in kW and is passed on in W, while energy stays in kWh; for
                    // example 1.234 kW becomes 1234 W. Reading returns true when a rounded value
                    // changed, and deferSensor then queues the sensor.
                    deferSensor(GridImport, GridImport.Reading(telegram.ImportKW != null ? telegram.ImportKW * 1000.0 : null, telegram.ImportKWh), poll, polled);
                }
                if (telegram.ExportKW != null || telegram.ExportKWh != null)
                {
                    if (GridExport == null)
                        GridExport = New("gridExport", "Grid Export");
                    applyMeter(GridExport, telegram.ExportKW, telegram.ExportKWh);
                    deferSensor(GridExport, GridExport.Reading(telegram.ExportKW != null ? telegram.ExportKW * 1000.0 : null, telegram.ExportKWh), poll, polled);
                }

                // kept phase sensors, created when volt, amps or power are reported
                for (int phase = 1; phase <= 3; phase++)
                {
                    var volts = telegram.Volts[phase - 1];
                    var amps = telegram.Amps[phase - 1];
                    var imported = telegram.PhaseImportKW[phase - 1];
                    var exported = telegram.PhaseExportKW[phase - 1];
                    // A phase that reports only export power is skipped and creates no sensor.
                    if (volts == null && amps == null && imported == null)
                        continue;

                    // Phase sensors are looked up by ID, so each phase is created once.
                    var sensor = m_Phases.FirstOrDefault(s => s.ID == $"phase{phase}");
                    if (sensor == null)
                    {
                        sensor = New($"phase{phase}", $"Phase L{phase}");
                        m_Phases.Add(sensor);
                    }

                    // the wire reports power consumed and produced split. The sensor takes the net power.
                    double? net = imported != null ? imported - (exported ?? 0.0) : null;
                    // Only the import value sets hasPower; energy is never flagged on phase
                    // sensors.
                    applyMeter(sensor, imported, null);
                    if (volts != null)
                        sensor.powerMeter.hasVoltage = true;
                    if (amps != null)
                        sensor.powerMeter.hasAmperage = true;
                    // Net power goes in W, so 0.5 kW imported and 0.2 kW exported gives 300 W.
                    // With no import value the net is null and the stored power is left as it was,
                    // so only volts or amps update.
                    deferSensor(sensor, sensor.Reading(volts, amps, net * 1000.0), poll, polled);
                }

                // kept gas sensor
                if (telegram.GasM3 != null)
                {
                    // Gas is created here once; its usage today is worked out from the total
                    // below.
                    if (Gas == null)
                    {
                        Gas = New("gas", "Gas");
                        Gas.gasMeter.hasTotal = true;
                        Gas.gasMeter.hasUsageToday = true;
                    }

                    // usage today is derived from the gas total because the wire reports no daily register
                    var day = DateTime.Today;
                    // Uses the local date. The first gas telegram of each day, and the first after
                    // Link, becomes the baseline, so usage today starts at 0. Example: a baseline
                    // of 1200.000 m3 and a later total of 1200.350 gives 0.350.
                    if (m_lastMeterDay != day)
                    {
                        m_lastMeterDay = day;
                        m_gasBaseline = telegram.GasM3.Value;
                    }

                    // A total below the baseline gives 0 rather than a negative usage.
                    deferSensor(Gas, Gas.Reading(telegram.GasM3.Value, Math.Max(0, telegram.GasM3.Value - m_gasBaseline)), poll, polled);
                }

                // release the sensors seen again
                foreach (var sensor in polled)
                {
                    // A sensor seen in this telegram that was unavailable becomes available, loses
                    // its last send time and is queued, so the change goes out now even without
                    // new values.
                    if (sensor.isAvailable)
                        continue;
                    sensor.isAvailable = true;
                    m_lastPoll.Remove(sensor.ID);
                    if (!poll.Contains(sensor))
                        poll.Add(sensor);
                }

                // Sensors that this instance has not announced yet are collected for onAdd, once
                // per ID.
                foreach (var sensor in GetSensors())
                {
                    if (m_initialized.Contains(sensor.ID))
                        continue;
                    m_initialized.Add(sensor.ID);
                    added.Add(sensor);
                }

                // begin marks the first telegram after isLinked was false and opens an add batch
                // even when there are no new sensors.
                if (!isLinked)
                    isLinked = begin = true;
                isOnline = true;
                // Restarts the receive gap and lets the next gap be reported.
                m_lastTelegram = DateTime.UtcNow;
                m_silenceReported = false;

                // new sensors are reported by the add, the others wait for the update interval
                foreach (var sensor in poll.Where(s => !added.Contains(s)))
                    m_deferred.Add(sensor);

                // Every held sensor is checked again, not only those in this telegram, so a change
                // held back earlier goes out with the current values once its interval has passed.
                foreach (var sensor in m_deferred.ToList())
                    if (pollSensor(sensor))
                    {
                        m_deferred.Remove(sensor);
                        updates.Add(sensor);
                    }
            }

            // fired outside the lock, start of a fresh sensor batch and each new sensor
            if (begin || added.Count > 0) onBegin?.Invoke();
            foreach (var sensor in added)
                onAdd?.Invoke(sensor);
            if (begin || added.Count > 0) onEnd?.Invoke();

            foreach (var sensor in updates)
                onUpdate?.Invoke(sensor);

            // Raised for every applied telegram, including ones that changed no value.
            onTelegram?.Invoke(this);
        }

        /// <summary>
        /// Marks a sensor as seen in the telegram and queues it when its values changed.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <param name="updated">The updated.</param>
        /// <param name="poll">The poll.</param>
        /// <param name="polled">The polled.</param>
        void deferSensor(DSMRSensor sensor, bool updated, List<DSMRSensor> poll, HashSet<DSMRSensor> polled)
        {
            onConsole?.Invoke($"CPLLCDSMR.deferSensor(sensor:{sensor.ID} updated:{updated})");
            // Every sensor present in the telegram goes into polled whether or not its values
            // changed; only changed sensors go into poll, once each.
            polled.Add(sensor);
            if (updated && !poll.Contains(sensor))
                poll.Add(sensor);
        }

        /// <summary>
        /// Rate limits the transmission of information.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <returns><c>true</c> if eligible to send, otherwise, <c>false</c>.</returns>
        bool pollSensor(DSMRSensor sensor)
        {
            onConsole?.Invoke($"CPLLCDSMR.pollSensor({sensor.ID})");
            lock (m_lockObject)
            {
                var now = DateTime.UtcNow;
                // Example with updateSeconds 5: a sensor sent at 0 s returns false for a change at
                // 3 s and stays deferred, then returns true at 6 s. A sensor with no entry always
                // passes.
                if (m_lastPoll.TryGetValue(sensor.ID, out var last) && (now - last).TotalSeconds < updateSeconds)
                    return false;

                // The send time is recorded as soon as the check passes, so a caller must send the
                // sensor whenever this returns true.
                m_lastPoll[sensor.ID] = now;
                return true;
            }
        }

        /// <summary>
        /// Creates a new sensor with an ID and a Name.
        /// </summary>
        /// <param name="id">The UID.</param>
        /// <param name="name">The Name.</param>
        /// <returns>DSMRSensor.</returns>
        DSMRSensor New(string id, string name)
        {
            onConsole?.Invoke($"CPLLCDSMR.New(id:{id} name:{name})");
            // The sensor takes the address, model and serial number the controller holds at this
            // moment and shares its console callback.
            return new DSMRSensor(this, id, name) { onConsole = onConsole };
        }

        /// <summary>
        /// Applies optional meter values found in the telegram register of the Sensor.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <param name="power">The power.</param>
        /// <param name="energy">The energy.</param>
        void applyMeter(DSMRSensor sensor, double? power, double? energy)
        {
            onConsole?.Invoke($"CPLLCDSMR.applyMeter(sensor:{sensor.ID})");
            // Flags are only ever set, never cleared, so a value reported once keeps its flag.
            if (power != null)
                sensor.powerMeter.hasPower = true;
            if (energy != null)
                sensor.powerMeter.hasEnergy = true;
        }

        /// <summary>
        /// Gets the sensors. 
        /// </summary>
        /// <returns>List&lt;DSMRSensor&gt;.</returns>
        List<DSMRSensor> GetSensors()
        {
            onConsole?.Invoke($"CPLLCDSMR.GetSensors()");
            var sensors = new List<DSMRSensor>();

            // Sensors not created yet are left out.
            lock (m_lockObject)
            {
                if (GridImport != null) sensors.Add(GridImport);
                if (GridExport != null) sensors.Add(GridExport);
                sensors.AddRange(m_Phases);
                if (Gas != null) sensors.Add(Gas);
            }

            return sensors;
        }

        /// <summary>
        /// Marks every sensor available or unavailable, raising the update for the ones that were listed before.
        /// </summary>
        /// <param name="available">The available.</param>
        void setSensors(bool available)
        {
            onConsole?.Invoke($"CPLLCDSMR.setSensors(available:{available})");
            var updates = new List<DSMRSensor>();
            lock (m_lockObject)
            {
                // Going offline also clears isOnline, while going online leaves it unchanged.
                if (!available)
                    isOnline = false;

                foreach (var sensor in GetSensors())
                {
                    // Sensors already in the target state are skipped, so repeated calls raise
                    // nothing.
                    if (sensor.isAvailable == available)
                        continue;
                    sensor.isAvailable = available;
                    // Clearing the last send time and any held change keeps older values from
                    // being sent after the change and lets the next reading go out at once.
                    m_lastPoll.Remove(sensor.ID);
                    m_deferred.Remove(sensor);
                    // Sensors never announced through onAdd get no update.
                    if (m_initialized.Contains(sensor.ID))
                        updates.Add(sensor);
                }
            }

            // Raised after the lock is released.
            foreach (var sensor in updates)
                onUpdate?.Invoke(sensor);
        }

        #endregion SERIAL

        #region ON EVENT

        /// <summary>
        /// Event.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The ex.</param>
        void OnException(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        /// <summary>
        /// Event.
        /// </summary>
        /// <param name="ex">The ex.</param>
        void OnInvalidIP(Exception ex)
        {
            onConsole?.Invoke($"CPLLCDSMR.OnInvalidIP(ex:{ex.Message})");
            onInvalidIP?.Invoke();
        }

        /// <summary>
        /// Occurs when the TCP socket connects.
        /// </summary>
        void oOnConnected()
        {
            onConsole?.Invoke($"CPLLCDSMR.oOnConnected(Address:{Address} Port:{Port})");
            // drop any partial frame that crossed a reconnect
            lock (m_lockObject)
                m_rxBuffer.Clear();
        }

        /// <summary>
        /// Occurs when the TCP socket disconnects.
        /// </summary>
        void oOnDisconnected()
        {
            onConsole?.Invoke($"CPLLCDSMR.oOnDisconnected()");
            // m_listening stays set, so telegrams arriving after the link reconnects are applied
            // again and bring the sensors back.
            setSensors(false);
        }

        /// <summary>
        /// Occurs on the link heartbeat.
        /// </summary>
        void oOnHeartbeat()
        {
            onConsole?.Invoke($"CPLLCDSMR.oOnHeartbeat(seconds:{m_Link.heartbeatInterval})");
        }

        #endregion ON EVENT
    }
}
