using System;
using System.Collections.Generic;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    /// <summary>
    /// One entrance group on the stats page: its sold tickets and its entrances' stats. Switching
    /// it off or on raises Toggled, so the totals are counted again.
    /// </summary>
    public class EntranceGroupStats : List<EntranceStats>
    {
        private bool isToggled;

        public event EventHandler Toggled;

        public EntranceGroup EntranceGroup { get; }
        public int Sold { get; }

        public bool IsToggled
        {
            get { return isToggled; }
            set
            {
                if (isToggled != value)
                {
                    isToggled = value;
                    Toggled?.Invoke(this, new EventArgs());
                }
            }
        }

        public EntranceGroupStats(EntranceGroup group, int sold, bool isToggled)
        {
            EntranceGroup = group;
            Sold = sold;
            this.isToggled = isToggled;
        }
    }

    /// <summary>
    /// One entrance on the stats page, with its valid scans.
    /// </summary>
    public class EntranceStats
    {
        public Entrance Entrance { get; }
        public int Scanned { get; }

        public EntranceStats(Entrance entrance, int scanned)
        {
            Entrance = entrance;
            Scanned = scanned;
        }
    }
}
