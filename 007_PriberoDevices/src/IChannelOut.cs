/*
 * Output channel that holds its values in the DataOut list of doubles.
 */
using System.Collections.Generic;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IChannelOut : IChannel
    {
        IList<double> DataOut { get; }
    }
}
