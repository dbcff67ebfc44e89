/*
 * Parses one DSMR P1 telegram string into a DSMRTelegram whose properties hold meter identity, CRC
 * status and electricity and gas readings. Parse finds the text from "/" to "!", checks the CRC
 * with crc16, then splits the body into lines and routes each OBIS code through ParseGroups and
 * ParseNumber, using ParseHex for the equipment id. Energy totals and the gas reading are held in
 * locals and dictionaries during the line loop and settled only after it, because each depends on
 * several lines together. Readings absent from the telegram stay null, or -1 for PowerFailures and
 * 0 for Tariff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents one Dutch Smart Meter Requirements (DSMR) P1 telegram, as
    /// emitted by the P1 port inside an electricity or gas meter.
    /// </summary>
    public class DSMRTelegram
    {
        // DSMR telegram property fields.
        private string _Identification = string.Empty;
        private string _Model = string.Empty;
        private string _Version = string.Empty;
        private string _EquipmentId = string.Empty;
        /// <summary>
        /// Set when at least four characters follow the "!" after trimming; only the first four
        /// become crcSent.
        /// </summary>
        private bool _hasCrc;
        private bool _crcGood;
        private string _crcSent = string.Empty;
        private string _crcFound = string.Empty;
        private double? _ImportKW;
        private double? _ExportKW;
        /// <summary>
        /// Filled after the line loop from the two tariff registers, falling back to the single
        /// total register.
        /// </summary>
        private double? _ImportKWh;
        private double? _ExportKWh;
        /// <summary>
        /// Stays 0 when no tariff line is present or its value does not parse.
        /// </summary>
        private int _Tariff;
        /// <summary>
        /// Starts at -1 and is set back to -1 when the count line does not parse, so -1 marks a
        /// missing count.
        /// </summary>
        private long _PowerFailures = -1;
        /// <summary>
        /// Index 0, 1 and 2 are filled from OBIS 32.7.0, 52.7.0 and 72.7.0; an entry stays null
        /// when its line is absent.
        /// </summary>
        private double?[] _Volts = new double?[3];
        /// <summary>
        /// Index 0, 1 and 2 are filled from OBIS 31.7.0, 51.7.0 and 71.7.0.
        /// </summary>
        private double?[] _Amps = new double?[3];
        /// <summary>
        /// Index 0, 1 and 2 are filled from OBIS 21.7.0, 41.7.0 and 61.7.0.
        /// </summary>
        private double?[] _PhaseImportKW = new double?[3];
        /// <summary>
        /// Index 0, 1 and 2 are filled from OBIS 22.7.0, 42.7.0 and 62.7.0.
        /// </summary>
        private double?[] _PhaseExportKW = new double?[3];
        /// <summary>
        /// Set only after the line loop, by the gas candidate selection.
        /// </summary>
        private double? _GasM3;

        #region === Telegram Properties ===

        /// <summary>Meter type identification advertised on the meter's P1 port (e.g. "ISk5\MT382").</summary>
        public string Identification { get { return _Identification; } private set { _Identification = value; } }
        /// <summary>Meter model designation derived from the identification string.</summary>
        public string Model { get { return _Model; } private set { _Model = value; } }
        /// <summary>Telegram/protocol version reported by the meter.</summary>
        public string Version { get { return _Version; } private set { _Version = value; } }
        /// <summary>Unique meter equipment identifier (serial number).</summary>
        public string EquipmentId { get { return _EquipmentId; } private set { _EquipmentId = value; } }
        /// <summary>Whether this telegram contained a CRC checksum.</summary>
        public bool hasCrc { get { return _hasCrc; } private set { _hasCrc = value; } }
        /// <summary>True when the computed CRC matches the one in the telegram (or no CRC was present).</summary>
        public bool crcGood { get { return _crcGood; } private set { _crcGood = value; } }
        /// <summary>CRC checksum as transmitted in the telegram (4 hex digits after "!").</summary>
        public string crcSent { get { return _crcSent; } private set { _crcSent = value; } }
        /// <summary>CRC checksum as re-calculated over the received datagram.</summary>
        public string crcFound { get { return _crcFound; } private set { _crcFound = value; } }
        /// <summary>Total import (kW).</summary>
        public double? ImportKW { get { return _ImportKW; } private set { _ImportKW = value; } }
        /// <summary>Total export (kW).</summary>
        public double? ExportKW { get { return _ExportKW; } private set { _ExportKW = value; } }
        /// <summary>Total import (kWh).</summary>
        public double? ImportKWh { get { return _ImportKWh; } private set { _ImportKWh = value; } }
        /// <summary>Total export (kWh).</summary>
        public double? ExportKWh { get { return _ExportKWh; } private set { _ExportKWh = value; } }
        /// <summary>Active tariff index.</summary>
        public int Tariff { get { return _Tariff; } private set { _Tariff = value; } }
        /// <summary>Number of power failures.</summary>
        public long PowerFailures { get { return _PowerFailures; } private set { _PowerFailures = value; } }
        /// <summary>Per-phase line voltage (V).</summary>
        public double?[] Volts { get { return _Volts; } private set { _Volts = value; } }
        /// <summary>Per-phase current (A).</summary>
        public double?[] Amps { get { return _Amps; } private set { _Amps = value; } }
        /// <summary>Per-phase import (kW).</summary>
        public double?[] PhaseImportKW { get { return _PhaseImportKW; } private set { _PhaseImportKW = value; } }
        /// <summary>Per-phase export (kW).</summary>
        public double?[] PhaseExportKW { get { return _PhaseExportKW; } private set { _PhaseExportKW = value; } }
        /// <summary>Gas consumption (m3), if the telegram reports a gas meter.</summary>
        public double? GasM3 { get { return _GasM3; } private set { _GasM3 = value; } }

        #endregion

        #region === Parser ===

        /// <summary>
        /// Parses a complete DSMR P1 telegram: start at the "/" leader, end at
        /// the "!" trailer followed by 4 hex CRC characters.
        /// </summary>
        public static DSMRTelegram Parse(string text)
        {
            // Null or empty input yields null rather than an empty telegram, so callers must
            // null-check the result.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // The "!" is searched from the "/" onward, so a "!" before the header cannot end the
            // telegram; without a "/" the search starts at 0 only to give IndexOf a valid index,
            // and the next check rejects the text anyway.
            int open = text.IndexOf('/');
            int close = text.IndexOf('!', open < 0 ? 0 : open);

            if (open < 0 || close < 0)
            {
                return null;
            }

            var telegram = new DSMRTelegram();

            // CRC: "!" + 4 hex digits, calculated over everything from the "/" up to and including "!".
            string sentHex = text.Substring(close + 1).Trim();

            // Text after the four CRC characters is ignored, and fewer than four leave crcSent
            // empty. Uppercasing matters because crcFound is formatted with "X4", which is
            // uppercase hex.
            telegram.crcSent = sentHex.Length >= 4 ? sentHex.Substring(0, 4).ToUpperInvariant() : string.Empty;
            telegram.hasCrc = telegram.crcSent.Length == 4;
            // The CRC span runs from the "/" through the "!" inclusive, hence close - open + 1;
            // e.g. open 0 and close 9 cover 10 characters.
            telegram.crcFound = crc16(text, open, close - open + 1).ToString("X4");
            // A telegram without a CRC counts as good, so check hasCrc before treating crcGood as
            // a real verification.
            telegram.crcGood = !telegram.hasCrc || telegram.crcSent == telegram.crcFound;

            // The body excludes the "!", and the blank entries produced by CRLF pairs are dropped
            // by RemoveEmptyEntries.
            var lines = text.Substring(open, close - open)
                            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length == 0)
            {
                return null;
            }

            // The first line is the header; TrimStart removes its leading "/".
            telegram.Identification = lines[0].TrimStart('/').Trim();

            // Model from identification: "ISk5\2MT382-1000" -> "MT382-1000" (leading digit after the backslash removed).
            int backslash = telegram.Identification.IndexOf('\\');

            telegram.Model = backslash < 0 ? telegram.Identification : telegram.Identification.Substring(backslash + 1);

            // The digit is dropped only when a backslash was found and more characters follow it,
            // so Model never becomes empty.
            if (backslash >= 0 && telegram.Model.Length > 1 && char.IsDigit(telegram.Model[0]))
            {
                telegram.Model = telegram.Model.Substring(1);
            }

            // Maps a channel prefix (the OBIS text before ":") to the first value of that
            // channel's "24.1.0" device type line; it is read only by the gas selection after the
            // loop.
            var deviceTypes = new Dictionary<string, string>();
            // Maps a channel prefix to the m3 reading found on that channel; a later line of the
            // same channel overwrites an earlier one.
            var gasCandidates = new Dictionary<string, double>();

            // Energy registers are collected here and combined after the loop, because tariff and
            // total lines can arrive in any order.
            double? importTotal = null, importT1 = null, importT2 = null, exportTotal = null, exportT1 = null, exportT2 = null;

            foreach (var raw in lines.Skip(1))
            {
                var line = raw.Trim();

                int paren = line.IndexOf('(');

                // Lines without "(", or starting with it, carry no OBIS code and are skipped.
                if (paren <= 0)
                {
                    continue;
                }

                var obis = line.Substring(0, paren);
                // ParseGroups receives the text from the first "(", so "1-0:1.8.1(000123.456*kWh)"
                // gives obis "1-0:1.8.1" and the single group "000123.456*kWh".
                var groups = ParseGroups(line.Substring(paren));

                if (groups.Count == 0)
                {
                    continue;
                }

                // Most registers use only the first group; the gas branch below reads the second.
                var value = groups[0];

                // Each matched case ends with continue, so only OBIS codes not listed here reach
                // the "24.1.0" and gas checks.
                switch (obis)
                {
                    case "1-3:0.2.8":
                    case "0-0:96.1.4":
                        telegram.Version = value;
                        continue;
                    case "0-0:96.1.1":
                        telegram.EquipmentId = ParseHex(value);
                        continue;
                    case "1-0:1.7.0":
                        telegram.ImportKW = ParseNumber(value);
                        continue;
                    case "1-0:2.7.0":
                        telegram.ExportKW = ParseNumber(value);
                        continue;
                    case "1-0:1.8.0":
                        importTotal = ParseNumber(value);
                        continue;
                    case "1-0:1.8.1":
                        importT1 = ParseNumber(value);
                        continue;
                    case "1-0:1.8.2":
                        importT2 = ParseNumber(value);
                        continue;
                    case "1-0:2.8.0":
                        exportTotal = ParseNumber(value);
                        continue;
                    case "1-0:2.8.1":
                        exportT1 = ParseNumber(value);
                        continue;
                    case "1-0:2.8.2":
                        exportT2 = ParseNumber(value);
                        continue;
                    case "0-0:96.14.0":
                        // An unparseable tariff becomes 0; e.g. "0002" gives 2.
                        telegram.Tariff = (int)(ParseNumber(value) ?? 0);
                        continue;
                    case "0-0:96.7.21":
                        // The cast truncates; "00004" gives 4, and an unparseable value gives -1.
                        telegram.PowerFailures = (long)(ParseNumber(value) ?? -1);
                        continue;
                    case "1-0:32.7.0":
                        telegram.Volts[0] = ParseNumber(value);
                        continue;
                    case "1-0:52.7.0":
                        telegram.Volts[1] = ParseNumber(value);
                        continue;
                    case "1-0:72.7.0":
                        telegram.Volts[2] = ParseNumber(value);
                        continue;
                    case "1-0:31.7.0":
                        telegram.Amps[0] = ParseNumber(value);
                        continue;
                    case "1-0:51.7.0":
                        telegram.Amps[1] = ParseNumber(value);
                        continue;
                    case "1-0:71.7.0":
                        telegram.Amps[2] = ParseNumber(value);
                        continue;
                    case "1-0:21.7.0":
                        telegram.PhaseImportKW[0] = ParseNumber(value);
                        continue;
                    case "1-0:41.7.0":
                        telegram.PhaseImportKW[1] = ParseNumber(value);
                        continue;
                    case "1-0:61.7.0":
                        telegram.PhaseImportKW[2] = ParseNumber(value);
                        continue;
                    case "1-0:22.7.0":
                        telegram.PhaseExportKW[0] = ParseNumber(value);
                        continue;
                    case "1-0:42.7.0":
                        telegram.PhaseExportKW[1] = ParseNumber(value);
                        continue;
                    case "1-0:62.7.0":
                        telegram.PhaseExportKW[2] = ParseNumber(value);
                        continue;
                }

                // Keyed by the text before ":", the same key the gas candidates use, so the two
                // can be matched after the loop.
                if (obis.StartsWith("0-") && obis.EndsWith(":24.1.0"))
                {
                    deviceTypes[obis.Substring(0, obis.IndexOf(':'))] = value;

                    continue;
                }

                // The reading is taken from the second group; it must parse as a number and its
                // text must contain "m3" in any letter case, e.g. "00123.456*m3" gives 123.456.
                if (obis.StartsWith("0-") && (obis.EndsWith(":24.2.1") || obis.EndsWith(":24.2.3")) && groups.Count >= 2)
                {
                    var gasM3 = ParseNumber(groups[1]);

                    if (gasM3.HasValue && groups[1].ToLowerInvariant().Contains("m3"))
                    {
                        gasCandidates[obis.Substring(0, obis.IndexOf(':'))] = gasM3.Value;
                    }
                }
            }

            // Tariff sums take precedence over the single total register.
            telegram.ImportKWh = Sum(importT1, importT2) ?? importTotal;
            // Sum returns null only when both tariff registers are missing; e.g. T1 100.5 with T2
            // absent gives 100.5 even if a total of 150.0 was sent, and the same holds for the
            // import line above.
            telegram.ExportKWh = Sum(exportT1, exportT2) ?? exportTotal;

            // Gas: the first candidate whose channel reports device type 3, or that has no device type listed.
            foreach (var candidate in gasCandidates)
            {
                string deviceTypeText;

                // A candidate whose channel has no "24.1.0" entry is accepted; one with an entry is
                // accepted only if that value parses to 3. An unparseable value is null, which is
                // not 3, so that candidate is skipped.
                if (deviceTypes.TryGetValue(candidate.Key, out deviceTypeText))
                {
                    var deviceType = ParseNumber(deviceTypeText);

                    if (deviceType != 3)
                    {
                        continue;
                    }
                }

                // The loop stops at the first accepted candidate in dictionary enumeration order;
                // if none is accepted, GasM3 stays null.
                telegram.GasM3 = candidate.Value;

                break;
            }

            return telegram;
        }

        #endregion

        #region === Readers ===

        /// <summary>
        /// Reads consecutive parenthesised values from the start of s and stops at the first
        /// character that is not "(" or at a "(" with no closing ")"; e.g. "(1)(2) x" gives ["1",
        /// "2"], "()" gives one empty string, and "(1)(2" gives ["1"].
        /// </summary>
        private static List<string> ParseGroups(string s)
        {
            var groups = new List<string>();
            int i = 0;

            while (i < s.Length && s[i] == '(')
            {
                int close = s.IndexOf(')', i);

                if (close < 0)
                {
                    break;
                }

                groups.Add(s.Substring(i + 1, close - i - 1));

                i = close + 1;
            }

            return groups;
        }

        /// <summary>
        /// Parses the part before any "*" unit marker with invariant culture, so "." is always the
        /// decimal separator, and returns null instead of throwing on empty or non-numeric text;
        /// e.g. " 230.1*V" gives 230.1 after trimming.
        /// </summary>
        private static double? ParseNumber(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Values may include a unit suffix, e.g. "0012.249*kWh" or "001.23*A".
            int star = value.IndexOf('*');
            double result;

            if (!double.TryParse((star < 0 ? value : value.Substring(0, star)).Trim(),
                                 NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Adds two optional values, treating a missing one as 0, and returns null only when both
        /// are missing; e.g. (2.5, null) gives 2.5 and (null, null) gives null.
        /// </summary>
        private static double? Sum(double? a, double? b)
        {
            return (!a.HasValue && !b.HasValue) ? null : a.GetValueOrDefault() + b.GetValueOrDefault();
        }

        // Converts a hex encoded ASCII value (e.g. meter serial number) into text, only for printable ASCII.
        private static string ParseHex(string hex)
        {
            // Null becomes empty; empty or odd-length text is returned unchanged because it cannot
            // be split into byte pairs.
            if (hex == null || hex.Length == 0 || hex.Length % 2 != 0)
            {
                return hex ?? string.Empty;
            }

            var sb = new StringBuilder();

            for (int i = 0; i < hex.Length; i += 2)
            {
                int value;

                // Any pair that is not hex or lies outside printable ASCII 32..126 makes the whole
                // input come back unchanged, so a partial conversion is never returned; e.g.
                // "4142" gives "AB" while "41FF" stays "41FF".
                if (!int.TryParse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ||
                    value < 32 || value > 126)
                {
                    return hex;
                }

                sb.Append((char)value);
            }

            return sb.ToString();
        }

        /// <summary>
        /// CRC 16/IBM (per IEC 62056-46): poly 0xA001 (reflected 0x8005), init 0, reflected in/out, no xorOut.
        /// </summary>
        public static ushort crc16(string text, int offset, int count)
        {
            // Bitwise form: after each byte is XORed in, the value shifts right eight times and
            // 0xA001 is applied whenever the dropped bit was 1. offset + count must not exceed
            // text.Length, or text[i] throws.
            ushort crc = 0;

            for (int i = offset;
                 i < offset + count;
                 i++)
            {
                // Only the low 8 bits of each char are used, so characters above 0xFF are
                // truncated. Worked example: the single byte 0x01 gives 0xC0C1 after the eight
                // shifts.
                crc ^= (ushort)(text[i] & 0xFF);

                for (int bit = 0;
                     bit < 8;
                     bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }

        #endregion
    }
}
