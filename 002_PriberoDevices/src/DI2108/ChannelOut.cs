/*
 * Base for DI2108 output channels: it holds output values in DataOut, created empty, while
 * subclasses set Number and DataRange.
 */
namespace Pribero.Devices.DI2108
{
    using System.Collections.Generic;
    using Pribero.Collections;
    using Pribero.Protocols.DI2108;
    public abstract class ChannelOut : IChannelOut
    {
        public IList<double> DataOut { get; private set; }
        public virtual int Number { get; protected set; }
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }
        protected ChannelOut()
        {
            DataOut = new List<double> { };
        }
    }
}
