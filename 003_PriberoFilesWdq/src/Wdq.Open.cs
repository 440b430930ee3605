using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Pribero.Files.Wdq
{
    public partial class Wdq
    {
        #region Public methods

        /// <summary>
        /// Opens a WDQ file, or creates it
        /// </summary>
        /// <param name="filename">Name of the .wdq file</param>
        /// <param name="omode">Open mode; Overwrite creates the file</param>
        /// <param name="otype">Open type</param>
        /// <param name="channels">Number of channels of a created file, ignored when opening one</param>
        /// <returns>The opened file</returns>
        public static Wdq Open(String filename, OpenMode omode, OpenType otype, byte channels)
        {
            CheckVersion();
            Native.WdqPtr ptr;
            // The name goes over as UTF-8, the encoding CacheFilename reads it back in.
            IntPtr name = Marshal.StringToCoTaskMemUTF8(filename);
            int ret = Native.NativeMethods.Open(out ptr, name, omode, otype, channels);
            Marshal.FreeCoTaskMem(name);
            return FromNative(ptr, ret);
        }

        /// <summary>
        /// Opens a WDQ file for reading only
        /// </summary>
        /// <param name="filename">Name of the .wdq file</param>
        /// <returns>The opened file</returns>
        public static Wdq OpenRead(String filename)
        {
            CheckVersion();
            Native.WdqPtr ptr;
            IntPtr name = Marshal.StringToCoTaskMemUTF8(filename);
            int ret = Native.NativeMethods.OpenRead(out ptr, name);
            Marshal.FreeCoTaskMem(name);
            return FromNative(ptr, ret);
        }

        #endregion

        #region Private methods/functions

        /// <summary>
        /// Throws VersionException when the native library's major version is not the one the
        /// declarations match.
        /// </summary>
        private static void CheckVersion()
        {
            int major, minor, patch, build;
            StringBuilder extra = new StringBuilder(Native.NativeMethods.LIBDIFILE_VERSION_EXTRA_SIZE);
            Native.NativeMethods.Version(out major, out minor, out patch, out build, extra);
            if (major != Native.NativeMethods.LIBDIFILE_VERSION_MAJOR)
                throw new Exceptions.VersionException("libdifile",
                    String.Format("{0}.{1}.{2}.{3}", Native.NativeMethods.LIBDIFILE_VERSION_MAJOR, Native.NativeMethods.LIBDIFILE_VERSION_MINOR,
                        Native.NativeMethods.LIBDIFILE_VERSION_PATCH, Native.NativeMethods.LIBDIFILE_VERSION_BUILD),
                    String.Format("{0}.{1}.{2}.{3} {4}", major, minor, patch, build, extra));
        }

        /// <summary>
        /// Wraps the handle an open returned, and fills Header, Channels, Marks and the cached
        /// fields from it. A failed open throws before any Wdq exists, so no finalizer closes it.
        /// </summary>
        private static unsafe Wdq FromNative(Native.WdqPtr ptr, int ret)
        {
            if (ret != ErrNo.SUCCESS)
                throw new Exceptions.ErrnoException(ret);
            Wdq wdq = new Wdq();
            wdq.m_WdqPtr = ptr;
            Native.Wdq* w = (Native.Wdq*)ptr.DangerousGetHandle().ToPointer();
            wdq.Header = Header.FromNative(w);
            wdq.m_Channels = new Channel[w->Header.Channels];
            for (int i = 0; i < wdq.m_Channels.Length; i++)
                wdq.m_Channels[i] = Channel.FromNative(ptr, w, i);
            wdq.m_CachedReserved1 = new ReadOnlySpan<byte>(w->_Reserved1.ToPointer(), (int)w->_Reserved1Size).ToArray();
            wdq.m_CachedReserved2 = new ReadOnlySpan<byte>(w->_Reserved2.ToPointer(), (int)w->_Reserved2Size).ToArray();
            wdq.m_CachedReadOnly = w->_ReadOnly;
            wdq.m_CachedMuxHeader = w->_MuxHeader;
            wdq.m_CachedCommentsSize = w->_CommentsSize;
            wdq.m_CachedWdcScanOffset = w->_WdcScanOffset;
            wdq.m_CachedHiddenChannel = w->_HiddenChannel;
            wdq.m_CachedEof = w->_Eof;
            wdq.CacheFilename();
            wdq.ReloadMarks();
            return wdq;
        }

        /// <summary>
        /// Rebuilds m_Marks from the native marks array; the native side owns the comments.
        /// </summary>
        private unsafe void ReloadMarks()
        {
            Native.Wdq* w = (Native.Wdq*)m_WdqPtr.DangerousGetHandle().ToPointer();
            Native.Mark* marks = (Native.Mark*)w->Marks.ToPointer();
            DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            m_Marks = new Mark[w->_MarksCount];
            for (int i = 0; i < m_Marks.Length; i++)
            {
                m_Marks[i].Sample = marks[i].Sample;
                m_Marks[i].Timestamp = Jan1st1970.AddSeconds(marks[i].Timestamp);
                m_Marks[i].Comment = Marshal.PtrToStringAnsi(marks[i].Comment);
                m_Marks[i].Slope = marks[i].Slope;
            }
        }

        #endregion
    }
}
