using Pribero.Collections;
using System.Collections.Generic;

namespace Pribero.Devices.DI1110
{
    /// <summary>
    /// Represents an output channel of the DI-111x series of devices.
    /// </summary>
    public abstract class ChannelOut : IChannelOut
    {
        /// <summary>
        /// Created empty in the constructor and never replaced, so callers can hold onto the list.
        /// </summary>
        public IList<double> DataOut { get; private set; }

        public virtual int Number { get; protected set; }
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }

        protected ChannelOut()
        {
            // Ensures DataOut is never null for derived channels.
            DataOut = new List<double>();
        }
    }
}
