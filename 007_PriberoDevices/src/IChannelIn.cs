/*
 * Input channel that holds its values in the DataIn list of doubles.
 */
using System.Collections.Generic;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IChannelIn : IChannel
    {
        IList<double> DataIn { get; }
    }
}
