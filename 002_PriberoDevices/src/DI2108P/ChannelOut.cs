/*
 * Base class for DI-2108P output channels. DataOut is created empty, holds the values to output,
 * and cannot be replaced from outside; subclasses set Number and DataRange.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;

using Pribero.Protocols;

using IChannel = Pribero.Devices.IChannel;


namespace Pribero.Devices.DI2108P
{
    /// <summary>
    /// Represents an analog output channel on a DI-2108P.
    /// </summary>
    public abstract class ChannelOut : IChannelOut
    {
        public IList<Double> DataOut { get; private set; }
        public virtual Int32 Number { get; protected set; }
        public virtual IReadOnlyRange<Double> DataRange { get; protected set; }

        protected ChannelOut()
        {
            DataOut = new List<double>();
        }
    }
}
