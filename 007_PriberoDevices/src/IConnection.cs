/*
 * Connects and disconnects asynchronously, and IsConnected reports the current state. Each
 * operation has one overload without a cancellation token and one with a token.
 */
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IConnection
    {
        bool IsConnected { get; }
        Task ConnectAsync();
        Task ConnectAsync(CancellationToken cancellationToken);
        Task DisconnectAsync();
        Task DisconnectAsync(CancellationToken cancellationToken);
    }
}
