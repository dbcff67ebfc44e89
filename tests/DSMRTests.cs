/*
 * Checks the DSMR controller against a DSMRMeterStandIn on a loopback port. linked builds each
 * meter and reader pair and records the added and updated sensors as strings, and waitFor polls
 * for the expected state. The Link, Framing and Silence tests run over TCP; the Parse tests call
 * DSMRTelegram.Parse on built text. Each linked test disposes dsmr inside the using block, so the
 * reader stops before the meter closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

public class DSMRTests
{
    /// <summary>
    /// Checks every 100 ms, up to seconds × 10 times, then returns one last done() so the caller
    /// can assert on a timeout.
    /// </summary>
    internal static bool waitFor(Func<bool> done, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10 && !done(); i++)
            Thread.Sleep(100);
        return done();
    }

    static (DSMRMeterStandIn, CPLLCDSMR, List<string>) linked(int silenceSeconds = 60)
    {
        // Port 0 lets the system pick a free port, and meter.Port reads back the one it chose.
        var meter = new DSMRMeterStandIn(IPAddress.Loopback, 0);
        // Every access to events takes its lock, because the callbacks may run on another thread
        // while the test reads the list.
        var events = new List<string>();
        var dsmr = new CPLLCDSMR { updateSeconds = 0, silenceSeconds = silenceSeconds };
        dsmr.onAdd = d => { lock (events) events.Add("add " + d.ID); };
        dsmr.onUpdate = d => { lock (events) events.Add("update " + d.ID + " " + d.isAvailable); };
        Assert.True(dsmr.Link("localhost", meter.Port));
        // Telegrams sent before a reader is accepted reach nobody, since Send writes only to
        // accepted clients.
        Assert.True(meter.waitClient(10000));
        return (meter, dsmr, events);
    }

    [Fact]
    public void Link_AddsSensorsOnceThenUpdatesTheirValues()
    {
        var (meter, dsmr, events) = linked();
        using (meter)
        {
            meter.Send(DSMRMeterStandIn.Telegram(1.193, 1200.0));
            // Gas being set shows the first telegram was handled; only then does the second one
            // give a gas difference.
            Assert.True(waitFor(() => dsmr.Gas != null));
            meter.Send(DSMRMeterStandIn.Telegram(2.5, 1200.35));
            Assert.True(waitFor(() => { lock (events) return events.Contains("update gridImport True"); }));

            string[] seen;
            lock (events)
                seen = events.ToArray();
            // Each sensor is expected to be added once, in this order, even though two telegrams
            // arrive.
            Assert.Equal(new[] { "gridImport", "gridExport", "phase1", "phase2", "phase3", "gas" },
                seen.Where(e => e.StartsWith("add ")).Select(e => e.Substring(4)));
            // usageToday is expected to be 1200.35 − 1200.0 = 0.35 m3, compared to 3 decimals.
            Assert.Equal(0.35, dsmr.Gas.gasMeter.usageToday, 3);
            // The 21.7.0 line carries the same 2.5 kW as the import, so phase 1 is expected at
            // 2500 W.
            Assert.Equal(2500, dsmr.Phases[0].powerMeter.power);
            // 1234.500 + 100.250 kWh from the two import registers gives 1334.75.
            Assert.Equal(1334.75, dsmr.GridImport.powerMeter.energy);
            Assert.Equal("MT382-1000", dsmr.Model);
            Assert.Equal(2, dsmr.Tariff);
            Assert.True(dsmr.isOnline && dsmr.isLinked);
            dsmr.Dispose();
        }
    }

    [Fact]
    public void Framing_CutsTelegramsAcrossPacketsAndCountsBadCrc()
    {
        var (meter, dsmr, events) = linked();
        using (meter)
        {
            var first = DSMRMeterStandIn.Telegram(1, 1);
            // The noise line and a 40-character cut make the reader join a telegram across two
            // packets and drop the text before it.
            meter.Send("noise!\r\n" + first.Substring(0, 40));
            Thread.Sleep(300);
            // Replacing 230.1 after Frame computed the CRC leaves a mismatched CRC, so the second
            // telegram counts as bad.
            meter.Send(first.Substring(40) + DSMRMeterStandIn.Telegram(3, 1).Replace("230.1", "239.9"));
            Assert.True(waitFor(() => dsmr.badTelegrams == 1));
            // Only the first telegram's 1 kW and 230.1 V are expected to be kept; the bad one's 3
            // kW and 239.9 V are not.
            Assert.Equal(1000, dsmr.GridImport.powerMeter.power);
            Assert.Equal(230.1, dsmr.Phases[0].powerMeter.voltage);
            dsmr.Dispose();
        }
    }

    [Fact]
    public void Silence_TakesTheSensorsOffline()
    {
        var (meter, dsmr, events) = linked(10);
        using (meter)
        {
            meter.Send(DSMRMeterStandIn.Telegram(1, 1));
            Assert.True(waitFor(() => dsmr.isOnline));
            // With silenceSeconds 10, up to 40 s are allowed for the gas sensor to be reported
            // unavailable.
            Assert.True(waitFor(() => { lock (events) return events.Contains("update gas False"); }, 40));
            Assert.False(dsmr.isOnline || dsmr.Gas.isAvailable);
            dsmr.Dispose();
        }
    }

    [Fact]
    public void Link_RejectsBlankAndUnresolvableHosts()
    {
        var dsmr = new CPLLCDSMR();
        var invalid = 0;
        dsmr.onInvalidIP = () => invalid++;
        // A blank host and a .invalid name both fail, each raising onInvalidIP once.
        Assert.False(dsmr.Link(" "));
        Assert.False(dsmr.Link("no-such-host.invalid"));
        Assert.Equal(2, invalid);
        dsmr.Dispose();
        // After Dispose, Link is expected to refuse even a host that resolves.
        Assert.False(dsmr.Link("localhost"));
    }

    [Fact]
    public void Parse_ReadsTheTelegram()
    {
        var telegram = DSMRTelegram.Parse(DSMRMeterStandIn.Telegram(1.193, 12785.123));

        Assert.True(telegram.hasCrc && telegram.crcGood);
        Assert.Equal("ISk5\\2MT382-1000", telegram.Identification);
        Assert.Equal("MT382-1000", telegram.Model);
        Assert.Equal("K8EG", telegram.EquipmentId);
        Assert.Equal("50", telegram.Version);
        Assert.Equal(1.193, telegram.ImportKW);
        Assert.Equal(1334.75, telegram.ImportKWh);
        Assert.Equal(10, telegram.ExportKWh);
        Assert.Equal(2, telegram.Tariff);
        // 96.7.21(00004) gives 4; the 96.14.0(0002) line gives Tariff 2.
        Assert.Equal(4, telegram.PowerFailures);
        Assert.Equal(new double?[] { 230.1, 229.8, 231.0 }, telegram.Volts);
        // Only the 31.7.0 current line is present, so phases 2 and 3 have no amperage.
        Assert.Equal(new double?[] { 2, null, null }, telegram.Amps);
        Assert.Equal(12785.123, telegram.GasM3);
    }

    [Fact]
    public void Parse_ChecksCrcAndGasChannel()
    {
        var good = DSMRMeterStandIn.Telegram(1, 5);
        var bad = DSMRTelegram.Parse(good.Replace("230.1", "239.9"));
        Assert.True(bad.hasCrc);
        Assert.False(bad.crcGood);

        // Cutting after "!" removes the CRC: hasCrc is false while crcGood stays true.
        var body = good.Substring(0, good.IndexOf('!') + 1);
        var noCrc = DSMRTelegram.Parse(body);
        Assert.False(noCrc.hasCrc);
        Assert.True(noCrc.crcGood);

        // a channel of another device type (7 = water) carries no gas
        Assert.Null(DSMRTelegram.Parse(DSMRMeterStandIn.Frame(body.TrimEnd('!').Replace("24.1.0(003)", "24.1.0(007)"))).GasM3);
        Assert.Null(DSMRTelegram.Parse("no telegram"));
    }
}
