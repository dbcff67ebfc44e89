/*
 * Does the Crestron host's part: creates the library's classes, sets them going and prints what
 * they report. Arguments: the meter host to link to and the port the meter stand-in listens on.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Crestron.SimplSharpPro;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

/// <summary>
/// Provides the panel that the device lists fetch through getPanel; a bare BasicTriList is enough,
/// since the lists only hold it.
/// </summary>
class Owner : ICPLLCOwner
{
    public BasicTriList panel { get; } = new BasicTriList();
}

static class Program
{
    static void Main(string[] args)
    {
        var host = args.Length > 0 ? args[0] : "localhost";
        // int.Parse throws on a non-numeric second argument; with no argument, CPLLCDSMR.cPort is
        // used.
        var port = args.Length > 1 ? int.Parse(args[1]) : CPLLCDSMR.cPort;

        // firmware version, from the CRESTRON_VER setting of the console stand-in
        Console.WriteLine("version: " + SOLNOTECHomeVersion.version());
        Console.WriteLine("atLeast 2.8: " + SOLNOTECHomeVersion.atLeast(2, 8));

        // debug switch, driven by a flag file named for the library
        var assembly = typeof(CPLLCDSMR).Assembly;
        using (var debug = new SOLNOTECDebugSwitch(assembly, "DSMR", false))
        {
            var changes = 0;
            debug.onChanged = on => { changes++; Console.WriteLine("debug onChanged: " + on); };
            debug.onException = (m, e) => Console.WriteLine($"debug onException: {m} {e.Message}");
            debug.Start();
            // Uses the same folder layout as SOLNOTECFileFlag, with the group debug-switch and the
            // assembly's name.
            var flag = Path.Combine(Environment.GetEnvironmentVariable("SOLNOTEC_FLAGS") ?? Path.Combine(AppContext.BaseDirectory, "flags"), "debug-switch", assembly.GetName().Name);
            File.WriteAllText(flag, string.Empty);
            // waitFor gives up silently after the time runs out, so a missed change does not stop
            // the run.
            waitFor(() => changes == 1, 10);
            debug.Log("a message while on");
            File.Delete(flag);
            waitFor(() => changes == 2, 10);
        }

        // interlock list
        var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Scenes" }, "mode", 4);
        list.onConsole = Console.WriteLine;
        foreach (var mode in new[] { "day", "night" })
        {
            list.setMode(mode);
            Console.WriteLine("list Current: " + list.Current);
        }

        // DSMR meter over TCP, against the meter stand-in
        using (var meter = new DSMRMeterStandIn(IPAddress.Loopback, port))
        {
            var dsmr = new CPLLCDSMR { silenceSeconds = 10, updateSeconds = 0 };
            dsmr.onBegin = () => Console.WriteLine("dsmr onBegin");
            dsmr.onAdd = d => Console.WriteLine("dsmr onAdd: " + describe(d));
            dsmr.onEnd = () => Console.WriteLine("dsmr onEnd");
            dsmr.onUpdate = d => Console.WriteLine("dsmr onUpdate: " + describe(d));
            dsmr.onException = (m, e) => Console.WriteLine($"dsmr onException: {m} {e.Message}");
            dsmr.onInvalidIP = () => Console.WriteLine("dsmr onInvalidIP");
            // Links to meter.Port rather than port, so it reaches the port the listener actually
            // bound, even when port is 0.
            Console.WriteLine("dsmr Link: " + dsmr.Link(host, meter.Port));
            // Telegrams sent before a reader is accepted go nowhere, because Send writes only to
            // accepted clients.
            meter.waitClient(10000);

            // The first argument fills both the import and phase 1 kW lines, so 1.193 kW shows as
            // 1193 W.
            meter.Send(DSMRMeterStandIn.Telegram(1.193, 12785.123));
            Thread.Sleep(1000);
            meter.Send(DSMRMeterStandIn.Telegram(2.5, 12785.456));
            Thread.Sleep(1000);
            // Changing 230.1 after Frame computed the CRC makes the CRC mismatch, so badTelegrams
            // should read 1.
            meter.Send(DSMRMeterStandIn.Telegram(3, 12786).Replace("230.1", "239.9"));
            Thread.Sleep(1000);
            Console.WriteLine("dsmr badTelegrams: " + dsmr.badTelegrams);

            Console.WriteLine("meter silent");
            // With silenceSeconds 10, the reader should go offline well within this 60 s wait once
            // the meter stops sending.
            waitFor(() => !dsmr.isOnline, 60);
            Console.WriteLine("dsmr isOnline: " + dsmr.isOnline);
            // Disposing here, inside the using block, stops the link before the meter's listener
            // closes.
            dsmr.Dispose();
        }
    }

    static string describe(SOLNOTECBaseDevice device)
    {
        // Every device passed to onAdd or onUpdate must be a DSMRSensor, or the cast throws.
        var sensor = (DSMRSensor)device;
        return $"{sensor.ID} available:{sensor.isAvailable} power:{sensor.powerMeter.power}W energy:{sensor.powerMeter.energy}kWh " +
            $"voltage:{sensor.powerMeter.voltage}V gas:{sensor.gasMeter.total}m3 today:{sensor.gasMeter.usageToday}m3";
    }

    static void waitFor(Func<bool> done, int seconds)
    {
        // Polls every 100 ms, so 10 seconds allows up to 100 checks.
        for (var i = 0; i < seconds * 10 && !done(); i++)
            Thread.Sleep(100);
    }
}
