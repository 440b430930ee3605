/*
 * Releases the owned Protocol once, through the standard dispose pattern; the finalizer path
 * leaves Protocol untouched, and a flag turns repeated calls into no-ops.
 */
using System;

using Pribero.Protocols.DI245;

namespace Pribero.Devices.DI245
{
    public partial class Device : IDisposable
    {
        private Boolean _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Device() => Dispose(false);

        public Protocol Protocol { get; set; }

        protected virtual void Dispose(Boolean disposing)
        {
            if (_disposed) { return; }

            if (disposing && Protocol != null)
            {
                Protocol.Dispose();
                // With Protocol cleared, members that check it, such as IsAcquiring, throw
                // MemberAccessException.
                Protocol = null;
            }

            _disposed = true;
        }
    }
}
