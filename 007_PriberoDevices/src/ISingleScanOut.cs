/*
 * Starts single output scans asynchronously and lists the channel types these scans support.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface ISingleScanOut
    {
        IReadOnlyIndexerProperty<Type> SupportedSingleScanOutChannelTypes { get; }
        Task SingleScanOutAsync();
        Task SingleScanOutAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The four overloads are the combinations of an optional initialize flag and an optional
        /// cancellation token; the parameterless form takes neither.
        /// </summary>
        Task SingleScanOutAsync(bool initialize);
        Task SingleScanOutAsync(bool initialize, CancellationToken cancellationToken);
    }
}
