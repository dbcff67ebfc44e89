/*
 * Makes the inherited button list an interlock list by overriding its factory, then reads the
 * current entry and forwards mode changes by casting the shared _list field back to that type.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        #region Constructor

        public CPLLCSDKDeviceListInterlock( ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10 )
      : base( owner, device, item, number )
    {}

    protected override CPLLCSDKExtensionUIButtonList newList( string item, int number )
    {
        onConsole?.Invoke( $"{getDevice().Name}->{item}(size:{number}) add multiple-button-list" );
        return new CPLLCSDKExtensionUIListInterlock( getPanel(), getSettings().coverType, 100, item, number );
    }

        #endregion //Constructor

        public string Current
        {
            get
            {
                // A null or differently typed _list yields an empty string rather than null.
                return ( _list as CPLLCSDKExtensionUIListInterlock )?.Current ?? string.Empty;
            }
        }

        public void setMode( string mode )
        {
            // The message is logged even when the cast below fails and no mode is set.
            onConsole?.Invoke( Strings.decode(-1434662118) + getDevice().Name + Strings.decode(-1434692058) + mode );
            ( _list as CPLLCSDKExtensionUIListInterlock )?.setMode( mode );
        }
    }
}
