/*
 * Lists of buttons on a panel, each sized for number entries; an interlock list holds its entries
 * and keeps one of them at a time current, chosen by setMode.
 */
namespace SOLNOTEC.SDK.Extension
{
    using System.Collections.Generic;
    using Crestron.SimplSharpPro;

    public class CPLLCSDKExtensionUIButtonList
    {
        public BasicTriList Panel { get; }
        public int coverType { get; }
        public string Item { get; }
        public int Number { get; }

        public CPLLCSDKExtensionUIButtonList( BasicTriList panel, int coverType, string item, int number )
        {
            Panel = panel;
            this.coverType = coverType;
            Item = item;
            Number = number;
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>
        /// The first join of the list on the panel.
        /// </summary>
        public int joinOffset { get; }

        /// <summary>
        /// The entries, at most Number.
        /// </summary>
        private readonly List<string> m_entries = new List<string>();

        public string Current { get; private set; } = string.Empty;

        public CPLLCSDKExtensionUIListInterlock( BasicTriList panel, int coverType, int joinOffset, string item, int number )
            : base( panel, coverType, item, number )
        {
            this.joinOffset = joinOffset;
        }

        /// <summary>
        /// Makes mode the current entry, adding it while the list has room.
        /// </summary>
        public void setMode( string mode )
        {
            if ( !m_entries.Contains( mode ) )
            {
                if ( m_entries.Count >= Number )
                    return;
                m_entries.Add( mode );
            }
            Current = mode;
        }
    }
}
