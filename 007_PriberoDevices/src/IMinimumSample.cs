namespace Pribero.Devices
{
    /// <summary>
    /// Acquisition mode that keeps the minimum of Samples samples.
    /// </summary>
    public interface IMinimumSample : IAcquisitionModeType
    {
    }
}
