/*
 * Checks that the interlock list's Current follows setMode, keeping the last accepted mode when a
 * mode is refused and staying empty when no button lists exist.
 */
using Crestron.SimplSharpPro;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

public class SDKTests
{
    /// <summary>
    /// Minimal owner that only supplies a new panel for the device under test.
    /// </summary>
    class Owner : ICPLLCOwner
    {
        public BasicTriList panel { get; } = new BasicTriList();
    }

    class PlainList : CPLLCSDKDeviceListInterlock
    {
        public PlainList() : base(new Owner(), new SOLNOTECListButtonsDevice(), "mode") { }

        /// <summary>
        /// Returning null builds no button lists, so no mode can be selected.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) => null;
    }

    [Fact]
    public void Interlock_CurrentFollowsSetMode()
    {
        var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Scenes" }, "mode", 2);
        Assert.Equal(string.Empty, list.Current);
        list.setMode("day");
        Assert.Equal("day", list.Current);
        list.setMode("night");
        Assert.Equal("night", list.Current);
        // A mode that is not accepted leaves Current at night.
        list.setMode("evening");
        Assert.Equal("night", list.Current);
        list.setMode("day");
        Assert.Equal("day", list.Current);
    }

    [Fact]
    public void Interlock_IsEmptyWithoutAList()
    {
        var list = new PlainList();
        list.setMode("day");
        Assert.Equal(string.Empty, list.Current);
    }
}
