using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices
{
    /// <summary>
    /// Defines the stream-related members
    /// </summary>
    public interface IStreamable : IStreamRead, IStreamWrite
    {
        /// <summary>
        /// Flushes both the read and write sides.
        /// </summary>
        Task FlushAsync();
        Task FlushAsync(CancellationToken cancellationToken);
    }
}
