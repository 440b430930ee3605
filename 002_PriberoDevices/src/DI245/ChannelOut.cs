using System.Collections.Generic;
using Pribero.Collections;

namespace Pribero.Devices.DI245
{
    /// <summary>
    /// Represents an output channel of a DI-245 device. This class must be inherited.
    /// </summary>
    /// <seealso cref="IChannelOut" />
    public abstract class ChannelOut : IChannelOut
    {
        #region C_TOR'S

        /// <summary>
        /// The output list is created here and, having a private setter, stays the same instance
        /// for the channel's lifetime; callers fill it rather than replace it.
        /// </summary>
        protected ChannelOut()
        {
            // Starts empty; Number and DataRange are left for derived classes to assign.
            DataOut = new List<double>();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets the collection of data values to be output via the channel.
        /// </summary>
        /// <value>A collection of <see cref="double" /> containing each data value to be output via the channel.</value>
        /// <seealso cref="IChannelOut.DataOut" />
        public IList<double> DataOut { get; private set; }

        /// <summary>
        /// Gets the channel number used by the channel's parent device.
        /// </summary>
        /// <value>The integer number for the channel within the PribeRo Instruments device.</value>
        /// <remarks>
        /// Use this number when performing operation on the device such as writing data.
        /// For example, this is the channel number used with the <see cref="IDevice.WriteTo(int)" /> method.
        /// </remarks>
        /// <seealso cref="IChannel.Number" />
        public virtual int Number { get; protected set; }

        /// <summary>
        /// Gets the range of data values for this channel.
        /// </summary>
        /// <value>A <see cref="IReadOnlyRange{T}" /> containing a range of data values for this channel.</value>
        /// <seealso cref="IChannel.DataRange" />
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }
        #endregion
    }
}
