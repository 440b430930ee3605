/*
 * Exposes only the supported acquisition mode types; it has no settable mode property.
 */
using System;
using Pribero.Devices;
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IAcquisitionMode
    {
        IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; }
    }
}
