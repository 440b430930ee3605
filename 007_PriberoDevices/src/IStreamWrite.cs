/*
 * Asynchronous byte writes from a caller-supplied buffer, with a settable write timeout and a
 * flush for the write side only.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices
{
    /// <summary>
    /// Defines the write stream-related members
    /// </summary>
    public interface IStreamWrite
    {
        int WriteTimeout { get; set; }
        /// <summary>
        /// Unlike Stream.WriteAsync, which returns a plain Task, this returns Task&lt;int&gt; while
        /// keeping the same buffer, offset and count parameters.
        /// </summary>
        Task<int> WriteAsync(byte[] buffer, int offset, int count);
        Task<int> WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
        Task WriteFlushAsync();
        Task WriteFlushAsync(CancellationToken cancellationToken);
    }
}
