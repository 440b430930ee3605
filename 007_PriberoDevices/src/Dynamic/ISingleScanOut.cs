/*
 * Lists the channel types usable for single output scans; it declares no scan methods.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface ISingleScanOut
    {
        IReadOnlyIndexerProperty<Type> SupportedSingleScanOutChannelTypes { get; }
    }
}
