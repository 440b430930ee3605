/*
 * Contract for starting, stopping and writing data to a device's streaming output asynchronously,
 * each with an overload that takes a cancellation token.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Pribero.Devices
{
    public interface IStreamingOutput
    {
        Task OutputStartAsync();
        Task OutputStartAsync(CancellationToken cancellationToken);
        Task OutputStartAsync(bool initialize);
        Task OutputStartAsync(bool initialize, CancellationToken cancellationToken);

        Task OutputStopAsync();
        Task OutputStopAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Whether output is currently running.
        /// </summary>
        bool IsOutputting { get; }

        Task WriteDataAsync();
        Task WriteDataAsync(CancellationToken cancellationToken);
    }
}
