namespace Pribero.Devices
{
    /// <summary>
    /// Acquisition mode that keeps the last of Samples samples.
    /// </summary>
    public interface ILastSample : IAcquisitionModeType
    {
    }
}
