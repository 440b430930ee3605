/*
 * Starts single input scans asynchronously and lists the channel types these scans support.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface ISingleScanIn
    {
        IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; }
        Task SingleScanInAsync();
        Task SingleScanInAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The four overloads are the combinations of an optional initialize flag and an optional
        /// cancellation token; the parameterless form takes neither.
        /// </summary>
        Task SingleScanInAsync(bool initialize);
        Task SingleScanInAsync(bool initialize, CancellationToken cancellationToken);
    }
}
