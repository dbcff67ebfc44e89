/*
 * The common part of every device a controller announces: identity, availability and the console
 * hook. Sensor devices add a power meter and a gas meter whose values remember that they were
 * reported once they are set.
 */
namespace SOLNOTEC.BaseClass
{
    #region Headers

    using System;

    #endregion Headers

    /// <summary>
    /// Represents a device announced by a controller.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool hasTransition { get; set; }
        public bool isReadOnly { get; set; }
        public bool isAvailable { get; set; }
        public DateTime lastSeen { get; set; }

        /// <summary>
        /// Console logging hook.
        /// </summary>
        public Action<string> onConsole;
    }

    /// <summary>
    /// Represents a device with meter values.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();
        public SOLNOTECGasMeter gasMeter { get; } = new SOLNOTECGasMeter();
    }

    /// <summary>
    /// Power meter values; each value counts as reported once it is set.
    /// </summary>
    public class SOLNOTECPowerMeter
    {
        private double m_power, m_energy, m_voltage, m_amperage;

        public bool hasPower { get; set; }
        public bool hasEnergy { get; set; }
        public bool hasVoltage { get; set; }
        public bool hasAmperage { get; set; }
        public bool powerReported { get; private set; }
        public bool energyReported { get; private set; }
        public bool voltageReported { get; private set; }
        public bool amperageReported { get; private set; }

        /// <summary>Power in W.</summary>
        public double power { get => m_power; set { m_power = value; powerReported = true; } }
        /// <summary>Energy in kWh.</summary>
        public double energy { get => m_energy; set { m_energy = value; energyReported = true; } }
        /// <summary>Voltage in V.</summary>
        public double voltage { get => m_voltage; set { m_voltage = value; voltageReported = true; } }
        /// <summary>Amperage in A.</summary>
        public double amperage { get => m_amperage; set { m_amperage = value; amperageReported = true; } }
    }

    /// <summary>
    /// Gas meter values; each value counts as reported once it is set.
    /// </summary>
    public class SOLNOTECGasMeter
    {
        private double m_total, m_usageToday;

        public bool hasTotal { get; set; }
        public bool hasUsageToday { get; set; }
        public bool totalReported { get; private set; }
        public bool usageTodayReported { get; private set; }

        /// <summary>Total in m3.</summary>
        public double total { get => m_total; set { m_total = value; totalReported = true; } }
        /// <summary>Usage today in m3.</summary>
        public double usageToday { get => m_usageToday; set { m_usageToday = value; usageTodayReported = true; } }
    }

    /// <summary>
    /// Represents a device with a list of buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }
}
