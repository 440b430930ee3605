/*
 * Single read-write flag that selects whether an external clock is used.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IExternalClock
    {
        bool UseExternalClock { get; set; }
    }
}
