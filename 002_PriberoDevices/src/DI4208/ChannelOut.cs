/*
 * Base class for DI4208 output channels. It collects values to send in DataOut, which starts
 * empty, while derived classes set Number and DataRange.
 */
namespace Pribero.Devices.DI4208
{
    using System;
    using System.Collections.Generic;
    using Collections;
    using Protocols.DI4208;

    public abstract class ChannelOut : IChannelOut
    {
        public IList<Double> DataOut { get; }

        public virtual Int32 Number { get; protected set; }

        public virtual IReadOnlyRange<Double> DataRange { get; protected set; }

        protected ChannelOut()
        {
            this.DataOut = new List<Double>();
        }
    }
}
