/*
 * Declares the entry points of libdifile-2.dll that the Wdq and Channel wrappers call. Every
 * import uses stdcall and the exact export name, marshals strings as ANSI with best-fit mapping
 * off, and throws on characters that cannot be mapped. Every function except Version returns an
 * Int32 status code that callers compare with ErrNo.SUCCESS. An open file is passed as a WdqPtr,
 * so the runtime holds a reference on the handle for the length of each call. Open or OpenRead
 * produces that handle, the other functions use it, and Close ends it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Pribero.Files.Wdq.Native
{
    /// <summary>
    /// Skips the runtime's unmanaged-code permission stack walk on every call.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal sealed class NativeMethods
    {
        public const int LIBDIFILE_VERSION_MAJOR = 2;
        public const int LIBDIFILE_VERSION_MINOR = 0;
        public const int LIBDIFILE_VERSION_PATCH = 0;
        public const int LIBDIFILE_VERSION_BUILD = 0;
        /// <summary>
        /// The native buffer for Version's extra text is sized from the StringBuilder's capacity,
        /// so the builder needs at least this capacity.
        /// </summary>
        public const int LIBDIFILE_VERSION_EXTRA_SIZE = 256;

        /// <summary>
        /// The marshaller builds the WdqPtr through its private constructor and stores the returned
        /// pointer in it. The filename is a raw pointer, so the caller encodes the name itself, and
        /// channels fits in one byte, at most 255.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_open", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 Open([Out] out WdqPtr wdq, [In] IntPtr filename, [In, MarshalAs(UnmanagedType.I4)] OpenMode omode, [In, MarshalAs(UnmanagedType.I4)] OpenType otype, [In, MarshalAs(UnmanagedType.U1)] byte channels);

        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_open_read", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 OpenRead([Out] out WdqPtr wdq, [In] IntPtr filename);

        /// <summary>
        /// This takes a raw IntPtr because WdqPtr.ReleaseHandle calls it while the SafeHandle is
        /// being released and can no longer be marshalled. If a close with normal set to true
        /// returns 22, both callers retry with false.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_close", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 Close([In] IntPtr wdq, [In, MarshalAs(UnmanagedType.Bool)] bool normal);

        /// <summary>
        /// Wdq.Validate returns the results written here for status 22 as well as for SUCCESS.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_validate", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 Validate([In] WdqPtr wdq, [Out, MarshalAs(UnmanagedType.I4)] out ValidateResults results);

        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_save", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 Save([In] WdqPtr wdq);

        /// <summary>
        /// The Mark's Comment field is an unmanaged ANSI string that the caller allocates before
        /// this call and frees after it. Wdq.MarkSet hands status 17 back to its caller instead of
        /// throwing.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_mark_set", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 MarkSet([In] WdqPtr wdq, [In] ref Mark mark);

        /// <summary>
        /// Wdq.MarkDelete hands status 2 back to its caller instead of throwing.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_mark_delete", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 MarkDelete([In] WdqPtr wdq);

        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_mark_start", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 MarkStart([In] WdqPtr wdq, [In] ref Mark mark);

        /// <summary>
        /// The annotation is copied to a temporary ANSI string for the call. Channel then rereads
        /// the stored text from the channel record.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_annotation_set", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 AnnotationSet([In] WdqPtr wdq, [In, MarshalAs(UnmanagedType.U1)] byte channelIdx, [In, MarshalAs(UnmanagedType.LPStr)] String annotation);

        /// <summary>
        /// The Int16 array is blittable, so it is pinned and the native writes land directly in it.
        /// samples is its capacity, and samplesRead receives the count actually read.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_read", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static unsafe extern Int32 Read([In] WdqPtr wdq, [MarshalAs(UnmanagedType.LPArray)] Int16[] data, [In, MarshalAs(UnmanagedType.U4)] UInt32 samples, [Optional] UInt32* samplesRead);

        /// <summary>
        /// Same as Read, but the values are doubles.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_read_eu", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static unsafe extern Int32 ReadEu([In] WdqPtr wdq, [MarshalAs(UnmanagedType.LPArray)] Double[] data, [In, MarshalAs(UnmanagedType.U4)] UInt32 samples, [Optional] UInt32* samplesRead);

        /// <summary>
        /// samplesWritten may come back smaller than samples, down to zero.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_append", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static unsafe extern Int32 Append([In] WdqPtr wdq, [In, MarshalAs(UnmanagedType.LPArray)] Int16[] data, [In, MarshalAs(UnmanagedType.U4)] UInt32 samples, [Optional] UInt32* samplesWritten);

        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_append_eu", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static unsafe extern Int32 AppendEu([In] WdqPtr wdq, [In, MarshalAs(UnmanagedType.LPArray)] Double[] data, [In, MarshalAs(UnmanagedType.U4)] UInt32 samples, [Optional] UInt32* samplesWritten);

        /// <summary>
        /// System.IO.SeekOrigin's Begin, Current and End are 0, 1 and 2, the same values as C's
        /// SEEK_SET, SEEK_CUR and SEEK_END. currentSample receives the resulting position.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_seek", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static unsafe extern Int32 Seek([In] WdqPtr wdq, [In, MarshalAs(UnmanagedType.I8)] Int64 sampleOffset, [In, MarshalAs(UnmanagedType.I4)] SeekOrigin whence, [Optional] Int64* currentSample);

        /// <summary>
        /// The offset is in whole seconds, and currentTime comes back as seconds, which
        /// Wdq.SeekTime adds to 1970-01-01 UTC.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_seek_time", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static unsafe extern Int32 SeekTime([In] WdqPtr wdq, [In, MarshalAs(UnmanagedType.I8)] Int64 timeOffset, [In, MarshalAs(UnmanagedType.I4)] SeekOrigin whence, [Optional] Int64* currentTime);

        [DllImport("libdifile-2.dll", EntryPoint = "di_file_wdq_flush", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern Int32 Flush([In] WdqPtr wdq);

        /// <summary>
        /// Unlike the other imports, this export is named plainly and returns nothing.
        /// </summary>
        [DllImport("libdifile-2.dll", EntryPoint = "Version", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        internal static extern void Version(
            [Out, MarshalAs(UnmanagedType.I4)] out int major, 
            [Out, MarshalAs(UnmanagedType.I4)] out int minor, 
            [Out, MarshalAs(UnmanagedType.I4)] out int patch, 
            [Out, MarshalAs(UnmanagedType.I4)] out int build, 
            [Out, MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder extra);

        /// <summary>
        /// A private constructor keeps the class from being instantiated, since it only holds
        /// static imports.
        /// </summary>
        private NativeMethods() { }
    }
}
