/*
 * Counter channel whose count is reset asynchronously through a given device, with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface ICounter : IChannel
    {
        Task ResetAsync(IDevice device);
        Task ResetAsync(IDevice device, CancellationToken cancellationToken);
    }
}
