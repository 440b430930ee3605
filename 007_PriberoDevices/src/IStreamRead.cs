/*
 * Asynchronous byte reads into a caller-supplied buffer, with a settable read timeout and a flush
 * for the read side only.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices
{
    /// <summary>
    /// Defines the read stream-related members
    /// </summary>
    public interface IStreamRead
    {
        int ReadTimeout { get; set; }
        /// <summary>
        /// Takes the buffer, offset and count parameters in the same order as Stream.ReadAsync and
        /// returns a Task of int.
        /// </summary>
        Task<int> ReadAsync(byte[] buffer, int offset, int count);
        Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
        Task ReadFlushAsync();
        Task ReadFlushAsync(CancellationToken cancellationToken);
    }
}
