/*
 * Checks the version lookup that reads CRESTRON_VER, and the debug switch that turns on and off as
 * flag files appear and vanish under the folder named by SOLNOTEC_FLAGS. Each debug test first
 * points that variable at a fresh temporary folder, so flag files from other tests cannot affect
 * its switch.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

public class LicenseTests
{
    /// <summary>
    /// Flag changes arrive asynchronously, so tests wait on the collected changes through the
    /// helper shared with DSMRTests.
    /// </summary>
    static bool waitFor(Func<bool> done) => DSMRTests.waitFor(done);

    static string flagFolder()
    {
        // A new GUID per call keeps each test's flag files apart; the returned debug-switch
        // subfolder is where flag files go.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SOLNOTEC_FLAGS", folder);
        return Path.Combine(folder, "debug-switch");
    }

    [Fact]
    public void HomeVersion_IsUnknownWithoutReplyThenParsesIt()
    {
        Environment.SetEnvironmentVariable("CRESTRON_VER", null);
        Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
        // With no version known, asking with true as the last argument answers true even for 9.9.
        Assert.True(SOLNOTECHomeVersion.atLeast(9, 9, true));

        Environment.SetEnvironmentVariable("CRESTRON_VER", "CCS e.g. 2.8001.12.1 Firmware");
        Assert.Equal("2.8001.12.1", SOLNOTECHomeVersion.version());
        // The dotted number is picked out of surrounding text and the major part is compared
        // first: 1.9999 passes because 1 is below 2, while 2.8002 fails on the minor part.
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8001));
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 9999));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 8002));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));
    }

    [Fact]
    public void DebugSwitch_FollowsTheDeviceAndAllFlagsAndLogsWhileOn()
    {
        var folder = flagFolder();
        var assembly = typeof(CPLLCDSMR).Assembly;
        var logged = new List<string>();
        var changes = new List<bool>();
        using (var debug = new SOLNOTECDebugSwitch(assembly, "DSMR", false))
        {
            debug.Logger.displayMessage = logged.Add;
            debug.onChanged = changes.Add;
            debug.Start();
            Assert.Equal(SOLNOTECLicenseFiles.driverVersion(assembly), debug.driverVersion);
            // Written while the switch is off, so it must not reach the logger.
            debug.Log("before");

            var device = Path.Combine(folder, assembly.GetName().Name);
            File.WriteAllText(device, string.Empty);
            Assert.True(waitFor(() => changes.Count == 1));
            debug.Log("while on");
            File.Delete(device);
            Assert.True(waitFor(() => changes.Count == 2));

            // The all flag turns the switch on as well, completing the true, false, true sequence.
            File.WriteAllText(Path.Combine(folder, "all"), string.Empty);
            Assert.True(waitFor(() => changes.Count == 3));
            Assert.Equal(new[] { true, false, true }, changes);
            Assert.Equal(new[] { "while on" }, logged);
        }
    }

    [Fact]
    public void DebugSwitch_AlsoOnThrowingCountsAsFalse()
    {
        flagFolder();
        var errors = new List<string>();
        using (var debug = new SOLNOTECDebugSwitch(typeof(CPLLCDSMR).Assembly, "DSMR", false))
        {
            // A throwing alsoOn is reported under the name alsoOn and treated as off.
            debug.alsoOn = () => throw new InvalidOperationException();
            debug.onException = (m, e) => errors.Add(m);
            debug.Start();
            Assert.False(debug.isOn);
            Assert.Equal(new[] { "alsoOn" }, errors);
        }

        using (var debug = new SOLNOTECDebugSwitch(typeof(CPLLCDSMR).Assembly, "DSMR", false))
        {
            debug.alsoOn = () => true;
            debug.Start();
            Assert.True(debug.isOn);
        }
    }
}
