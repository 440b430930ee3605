namespace Pribero.Devices
{
    /// <summary>
    /// Acquisition mode that filters Samples samples through a cascaded integrator-comb filter.
    /// </summary>
    public interface ICascadedIntegratorCombFilter : IAcquisitionModeType
    {
    }
}
