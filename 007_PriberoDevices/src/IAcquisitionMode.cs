/*
 * Lets a device list its supported acquisition mode types and get or set the active mode, an
 * IAcquisitionModeType that carries a Samples count.
 */
using System;
using Pribero.Devices;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IAcquisitionMode
    {
        IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; }
        IAcquisitionModeType AcquisitionMode { get; set; }
    }
}
