/*
 * Models one digital input line whose value is a single bit picked out of the raw 16-bit sample.
 * Its data range is 0 to 1, and LastSample is its only listed mode.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4208;

namespace Pribero.Devices.DI4208
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class DigitalIn : ChannelIn, IDigital
    {
        #region Constructors

        public DigitalIn(int channelNumber)
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

            Number = channelNumber;

            DataRange = new ReadOnlyRange<double>(0, 1);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new System.Collections.Generic.List<Type> { typeof(LastSample) });
        }

        private DigitalIn()
        {
        }

        #endregion

        #region ChannelIn

        public override double ConvertFromRawData(short sample)
        {
            // The line's bit sits at position 8 + Number. For Number 2, a sample of 0x0400 shifts
            // down to 1 and masks to 1, while 0x0200 gives 0.
            return (sample >> (8 + Number)) & 0x1;
        }

        #endregion
    }
}
