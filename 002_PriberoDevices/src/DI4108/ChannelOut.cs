/*
 * Base class for DI4108 output channels. It creates the empty DataOut list of values to send, and
 * derived constructors set Number and DataRange through the protected setters.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public abstract class ChannelOut : IChannelOut
    {
        #region Constructors

        protected ChannelOut()
        {
            DataOut = new List<double>();
        }

        #endregion

        #region IChannel

        public IList<double> DataOut { get; private set; }
        public virtual int Number { get; protected set; }

        public virtual IReadOnlyRange<double> DataRange { get; protected set; }

        #endregion
    }
}
