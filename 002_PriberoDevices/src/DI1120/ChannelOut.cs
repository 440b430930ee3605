/*
 * Base for DI-1120 output channels, holding a DataOut list that starts empty, plus a channel
 * number and a data range that derived classes set.
 */
namespace Pribero.Devices.DI1120
{
    public abstract class ChannelOut : IChannelOut
    {
        protected ChannelOut() : base()
        {
            DataOut = new System.Collections.Generic.List<double>();
        }

        #region implement IChannel
        public System.Collections.Generic.IList<double> DataOut { get; private set; }

        public virtual int Number { get; protected set; }

        public virtual Collections.IReadOnlyRange<double> DataRange { get; protected set; }
        #endregion
    }
}
