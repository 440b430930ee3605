/*
 * Holds one native WDQ file pointer as a SafeHandle, where a zero pointer counts as invalid. When
 * the runtime releases the handle, it closes the file normally and retries an abnormal close if
 * that returns 22. CloseWdq lets Wdq close the file explicitly.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

namespace Pribero.Files.Wdq.Native
{
    /// <summary>
    /// Wdq native file pointer type
    /// </summary>
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    internal sealed class WdqPtr : SafeHandle
    {
        private WdqPtr() : base(IntPtr.Zero, true /* ownsHandle */) { }

        internal WdqPtr(IntPtr ptr, bool ownsPtr) : base(IntPtr.Zero, ownsPtr)
        {
            base.SetHandle(ptr);
        }

        /// <summary>
        /// Gets a value indicating whether the handle is invalid.
        /// </summary>
        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }


        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // A return of 22 other than failure counts as released.
            int ret = NativeMethods.Close(handle, true);
            if (ret == 22)
            {
                ret = NativeMethods.Close(handle, false);
                if (ret != ErrNo.SUCCESS)
                    return false;
            }
            handle = IntPtr.Zero;
            return true;
        }

        public int CloseWdq(bool normal)
        {
            int ret = NativeMethods.Close(handle, normal);
            // Marking the handle invalid prevents ReleaseHandle from closing the file a second
            // time.
            if (ret == ErrNo.SUCCESS)
                SetHandleAsInvalid();
            return ret;
        }
    }
}
