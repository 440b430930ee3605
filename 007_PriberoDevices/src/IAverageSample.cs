namespace Pribero.Devices
{
    /// <summary>
    /// Acquisition mode that keeps the average of Samples samples.
    /// </summary>
    public interface IAverageSample : IAcquisitionModeType
    {
    }
}
