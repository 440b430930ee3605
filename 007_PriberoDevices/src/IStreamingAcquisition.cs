/*
 * Starts and stops a streaming acquisition; IsAcquiring reports whether one is running, and
 * ReadDataAsync pulls data. Every operation is asynchronous and has an overload that takes a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices
{
    /// <summary>
    /// Provides methods and properties to support a streaming data acquisition.
    /// </summary>
    public interface IStreamingAcquisition
    {
        Task AcquisitionStartAsync();
        Task AcquisitionStartAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The initialize flag follows the same overload pattern as the single-scan interfaces.
        /// </summary>
        Task AcquisitionStartAsync(bool initialize);
        Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken);
        Task AcquisitionStopAsync();
        Task AcquisitionStopAsync(CancellationToken cancellationToken);
        bool IsAcquiring { get; }
        /// <summary>
        /// The result is a plain Task, so any data read has to surface through other members, such
        /// as channel data lists.
        /// </summary>
        Task ReadDataAsync();
        Task ReadDataAsync(CancellationToken cancellationToken);
    }
}
