/*
 * Holds one set of meter values for the controller and decides whether a new reading differs from
 * what was stored. Each Reading overload rounds the incoming values, compares them with the stored
 * ones, stores them and returns true when a value changed or was not yet reported. The controller
 * uses that result to queue an update, and any change also stamps lastSeen with local time.
 */
namespace SOLNOTEC.Devices
{
    #region Headers

    using System;
    using SOLNOTEC.BaseClass;

    #endregion Headers

    /// <summary>
    /// Represents a DSMRSensor.
    /// </summary>
    public class DSMRSensor : SOLNOTECSensorDevice
    {
        #region SOLNOTEC SIMPL+ Mapping

        /// <summary>
        /// Set once, in the constructor.
        /// </summary>
        private CPLLCDSMR m_Controller;

        /// <summary>
        /// Gets the Controller connection.
        /// </summary>
        /// <value>The Controller.</value>
        public CPLLCDSMR Controller { get => m_Controller; private set => m_Controller = value; }

        #endregion SOLNOTEC SIMPL+ Mapping

        #region CONSTRUCTORS

        /// <summary>
        /// Initializes a new instance of the <see cref="DSMRSensor"/> class.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <param name="id">The id.</param>
        /// <param name="name">The name.</param>
        public DSMRSensor(CPLLCDSMR controller, string id, string name)
        {
            // controller
            this.Controller = controller;

            // core
            this.ID = id;
            this.Name = name;

            // device
            this.Address = controller.Address;
            // Address, model and serial number are copied once, so later changes on the controller
            // do not reach this sensor.
            this.Manufacturer = CPLLCDSMR.cManufacturer;
            this.Model = controller.Model;
            this.SerialNumber = controller.SerialNumber;
            this.hasTransition = false;
            this.isReadOnly = true;
        }

        #endregion CONSTRUCTORS

        #region FUNCTIONS

        /// <summary>
        /// Applies a power meter reading.
        /// </summary>
        /// <param name="power">The power in W.</param>
        /// <param name="energy">The energy in kWh.</param>
        /// <returns><c>true</c> if something is to be sent</returns>
        internal bool Reading(double? power, double? energy)
        {
            onConsole?.Invoke($"DSMRSensor.Reading(ID:{ID} power:{power} energy:{energy})");

            bool send = false;

            // A null value leaves the stored value and its flag untouched and adds nothing to
            // send.
            if (power.HasValue)
            {
                // Rounded to whole watts before comparing, so a reading of 1234.4 W after 1234 W
                // counts as no change.
                var value = Math.Round(power.Value);
                send = send || !powerMeter.powerReported || powerMeter.power != value;
                powerMeter.power = value;
            }

            if (energy.HasValue)
            {
                // Energy keeps three decimals, so 12345.6784 kWh becomes 12345.678.
                var value = Math.Round(energy.Value, 3);
                send = send || !powerMeter.energyReported || powerMeter.energy != value;
                powerMeter.energy = value;
            }

            if (send)
                lastSeen = DateTime.Now;

            return send;
        }

        /// <summary>
        /// Applies a power meter reading with its voltage and amps.
        /// </summary>
        /// <param name="volts">The volts.</param>
        /// <param name="amps">The amps.</param>
        /// <param name="power">The power in W.</param>
        /// <returns><c>true</c> if something is to be sent</returns>
        internal bool Reading(double? volts, double? amps, double? power)
        {
            onConsole?.Invoke($"DSMRSensor.Reading(ID:{ID} volts:{volts} amps:{amps} power:{power})");

            // Power goes through the overload above with energy null, so energy is left untouched
            // here.
            bool send = Reading(power, null);

            if (volts.HasValue)
            {
                // Voltage keeps one decimal and amps two, so 230.46 V becomes 230.5 and 1.234 A
                // becomes 1.23.
                var value = Math.Round(volts.Value, 1);
                send = send || !powerMeter.voltageReported || powerMeter.voltage != value;
                powerMeter.voltage = value;
            }

            if (amps.HasValue)
            {
                var value = Math.Round(amps.Value, 2);
                send = send || !powerMeter.amperageReported || powerMeter.amperage != value;
                powerMeter.amperage = value;
            }

            if (send)
                lastSeen = DateTime.Now;

            return send;
        }

        /// <summary>
        /// Applies a gas meter reading.
        /// </summary>
        /// <param name="total">The total gas in meter cubed.</param>
        /// <param name="usageToday">The usage today in meter cubed.</param>
        /// <returns><c>true</c> if something is to be sent</returns>
        internal bool Reading(double total, double usageToday)
        {
            onConsole?.Invoke($"DSMRSensor.Reading(ID:{ID} total:{total} usageToday:{usageToday})");

            var value = Math.Round(total, 3);
            // Usage today is rounded to three decimals, like the total.
            var today = Math.Round(usageToday, 3);

            // Both values are always stored, and a change in either one, or either one not yet
            // reported, returns true.
            var send = !gasMeter.totalReported || gasMeter.total != value
                    || !gasMeter.usageTodayReported || gasMeter.usageToday != today;
            gasMeter.total = value;
            gasMeter.usageToday = today;

            if (send)
                lastSeen = DateTime.Now;

            return send;
        }

        #endregion FUNCTIONS
    }
}
