/*
 * Lists the channel types usable for single input scans; it declares no scan methods.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface ISingleScanIn
    {
        IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; }
    }
}
