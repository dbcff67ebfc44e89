/*
 * A device shown as a list of buttons on the owner's panel. The constructor creates the list
 * through the newList factory, which a derived device overrides to create another kind of list.
 */
namespace SOLNOTEC.SDK.Device
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;
    using Crestron.SimplSharpPro;

    public class CPLLCSDKDeviceButtonList
    {
        /// <summary>
        /// Settings of the list.
        /// </summary>
        public class Settings
        {
            public int coverType;
        }

        public Action<string> onConsole;

        private readonly ICPLLCOwner m_owner;
        private readonly SOLNOTECListButtonsDevice m_device;
        private readonly Settings m_settings = new Settings();

        /// <summary>
        /// The list created by newList.
        /// </summary>
        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList( ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number )
        {
            m_owner = owner;
            m_device = device;
            _list = newList( item, number );
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList( string item, int number )
        {
            return new CPLLCSDKExtensionUIButtonList( getPanel(), getSettings().coverType, item, number );
        }

        public SOLNOTECListButtonsDevice getDevice()
        {
            return m_device;
        }

        public BasicTriList getPanel()
        {
            return m_owner.panel;
        }

        public Settings getSettings()
        {
            return m_settings;
        }
    }
}
