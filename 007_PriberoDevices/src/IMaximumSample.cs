namespace Pribero.Devices
{
    /// <summary>
    /// Acquisition mode that keeps the maximum of Samples samples.
    /// </summary>
    public interface IMaximumSample : IAcquisitionModeType
    {
    }
}
