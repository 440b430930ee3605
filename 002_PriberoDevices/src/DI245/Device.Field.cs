/*
 * Holds the scan state that initialization builds and data reads consume.
 */
using System;
using System.Collections.Generic;

using Pribero.Exceptions;
using Pribero.Protocols.DI245;

namespace Pribero.Devices.DI245
{
    public partial class Device
    {
        protected IList<ChannelIn> mChannelsIn;

        private Int32 _CachedChannelsInScan;
        /// <summary>
        /// Maps each input channel to its sample index in the read buffer; digital channels share
        /// one index.
        /// </summary>
        private Int32[] _ScanListOffsets;
        private Int16[] _ReadDataBuffer;
        /// <summary>
        /// Keys are sample rates, values are divisor pairs; when rates tie, the pair with the
        /// larger second divisor is kept.
        /// </summary>
        private readonly SortedDictionary<Double, Tuple<Byte, Byte>> _ClkDivTable;
    }
}
