/*
 * Lists the supported thermocouple types only; it has no selected type and no channel membership.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IThermocouple
    {
        IReadOnlyIndexerProperty<Type> SupportedThermocoupleTypes { get; }
    }
}
