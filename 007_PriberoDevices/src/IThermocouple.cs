/*
 * Thermocouple channel whose selected type is an IThermocoupleType, chosen from the supported type
 * list.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IThermocouple : IChannel
    {
        IReadOnlyIndexerProperty<Type> SupportedThermocoupleTypes { get; }
        IThermocoupleType ThermocoupleType { get; set; }
    }
}
