using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace Pribero.Files.Wdq
{
    /// <summary>
    /// Represents a WDQ file
    /// </summary>
    public partial class Wdq
    {
        #region Static declarations

        /// <summary>
        /// Version of this managed wrapper, distinct from NativeMethods.LIBDIFILE_VERSION_*.
        /// </summary>
        public const int VersionMajor = 2;
        public const int VersionMinor = 0;
        public const int VersionPatch = 1;
        public const int VersionBuild = 0;
        public const String VersionExtra = "Release";

        #endregion

        #region Public fields

        /// <summary>
        /// Header data
        /// </summary>
        public Header Header;

        #endregion

        #region Private fields

        private Native.WdqPtr m_WdqPtr;

        /// <summary>
        /// These are snapshots held on the managed side. The public properties return them without
        /// calling into the native library.
        /// </summary>
        private byte[] m_CachedReserved1;
        private byte[] m_CachedReserved2;
        private String m_CachedFilename;
        private bool m_CachedReadOnly;
        private bool m_CachedMuxHeader;
        private UInt32 m_CachedCommentsSize;
        private UInt32 m_CachedWdcScanOffset;
        private bool m_CachedHiddenChannel;
        private bool m_CachedEof;

        #endregion

        #region Public properties

        /// <summary>
        /// Reserved
        /// </summary>
        public byte[] _Reserved1 
        {
            get { return (byte[])m_CachedReserved1.Clone(); }
        }

        /// <summary>
        /// Reserved
        /// </summary>
        public byte[] _Reserved2
        {
            get { return (byte[])m_CachedReserved2.Clone(); }
        }

        /// <summary>
        /// Filename
        /// </summary>
        public String Filename
        {
            get { return m_CachedFilename; }
        }

        /// <summary>
        /// Readonly flag
        /// </summary>
        public bool ReadOnly
        {
            get { return m_CachedReadOnly; }
        }

        /// <summary>
        /// Flag to whether or not add the header and mux into the comments area
        /// </summary>
        public bool MuxHeader
        {
            get { return m_CachedMuxHeader; }
        }

        /// <summary>
        /// Size of the comments area
        /// </summary>
        public UInt32 CommentsSize
        {
            get { return m_CachedCommentsSize; }
        }

        /// <summary>
        /// Offset from the beginning of the file where the recorded data block begins
        /// </summary>
        public UInt32 WdcScanOffset
        {
            get { return m_CachedWdcScanOffset; }
        }

        /// <summary>
        /// Hidden Channel
        /// </summary>
        public bool HiddenChannel
        {
            get { return m_CachedHiddenChannel; }
        }

        /// <summary>
        /// Tells us if at the end of the file
        /// </summary>
        public bool Eof
        {
            get { return m_CachedEof; }
        }

        private Channel[] m_Channels;
        /// <summary>
        /// List of channel structures
        /// </summary>
        public Channel[] Channels
        {
            // Clone is shallow. The array is new, but each Channel still points at the same native
            // record, so setting a property on an element changes the file header.
            get { return (Channel[])m_Channels.Clone(); }
        }

        private Mark[] m_Marks;
        /// <summary>
        /// List of marks
        /// </summary>
        public Mark[] Marks
        {
            // Callers get a copy of the array, so replacing entries does not alter the cached
            // list.
            get { return (Mark[])m_Marks.Clone(); }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Instances cannot be created from outside the class.
        /// </summary>
        private Wdq() { }

        #endregion

        #region Private methods/functions

        /// <summary>
        /// Scans for the NUL terminator, then copies and decodes exactly that many bytes as UTF-8.
        /// For example, "a.wdq\0" gives i = 5. An empty name gives i = 0 and "".
        /// </summary>
        private unsafe void CacheFilename()
        {
            // DangerousGetHandle adds no reference, so the handle must stay open for the whole
            // method.
            Native.Wdq* str = (Native.Wdq*)m_WdqPtr.DangerousGetHandle().ToPointer();
            int i = 0;
            byte* filename;
            for (filename = (byte*)str->_Filename.ToPointer(); filename[i] != 0; i++) ;
            byte[] bFilename = new byte[i];
            Marshal.Copy(str->_Filename, bFilename, 0, i);
            m_CachedFilename = Encoding.UTF8.GetString(bFilename);
        }

        #endregion

        #region Public methods

        // Destructor
        ~Wdq()
        {
            // Uses the same order as ReleaseHandle: a normal close first, then a forced close only
            // on return code 22. After a successful Close(), m_WdqPtr is null and this does
            // nothing.
            if (m_WdqPtr != null)
            {
                if (m_WdqPtr.CloseWdq(true) == 22)
                {
                    m_WdqPtr.CloseWdq(false);
                }
                m_WdqPtr = null;
            }
        }

        /// <summary>
        /// Closes the underlying file
        /// </summary>
        public void Close(bool normal)
        {
            // Every public method uses this guard to reject use after a successful Close.
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            int ret = m_WdqPtr.CloseWdq(normal);
            switch (ret)
            {
                // On 22 the handle is kept so the caller can retry, for example with normal false,
                // but the exception is still thrown.
                case 22:
                    break;
                case ErrNo.SUCCESS:
                    m_WdqPtr = null;
                    return;
                // For other failures the reference is dropped even though the handle was not
                // invalidated. Its ReleaseHandle still runs when the SafeHandle is released.
                default:
                    m_WdqPtr = null;
                    break;
            }
            throw new Exceptions.ErrnoException(ret);
        }

        /// <summary>
        /// Validates a WDQ file
        /// </summary>
        public ValidateResults Validate()
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            ValidateResults results = ValidateResults.OK;
            int ret = Native.NativeMethods.Validate(m_WdqPtr, out results);
            switch (ret)
            {
                case ErrNo.SUCCESS:
                // Return code 22 still yields the results instead of an exception.
                case 22:
                    return results;
                default:
                    throw new Exceptions.ErrnoException(ret);
            }
        }

        /// <summary>
        /// Saves changes to the WDQ header
        /// </summary>
        public void Save()
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            int ret = Native.NativeMethods.Save(m_WdqPtr);
            if( ret != ErrNo.SUCCESS)
                throw new Exceptions.ErrnoException(ret);
        }

        /// <summary>
        /// Sets a mark in a WDQ file
        /// </summary>
        /// <param name="mark">Marker data. The comment field, if present, must be no longer than 80 bytes</param>
        /// <returns>Possible return values:
        /// SUCCESS - The mark was set.
        /// ENOSPC - Not enough space to store mark in the mark_records. Call the wdq_save to recoup some space.
        /// </returns>
        public int MarkSet(ref Mark mark)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            // The comment is copied into unmanaged ANSI memory and freed right after the call
            // whatever the result, so the native side may use it only during the call.
            Native.Mark internalMark = new Native.Mark();
            internalMark.Sample = mark.Sample;
            internalMark.Slope = mark.Slope;
            if (mark.Comment != null)
            {
                internalMark.Comment = Marshal.StringToHGlobalAnsi(mark.Comment);
            }
            else
            {
                internalMark.Comment = IntPtr.Zero;
            }
            // MarkSet always sends a zero timestamp. Only MarkStart fills it in.
            internalMark.Timestamp = 0;
            int ret = Native.NativeMethods.MarkSet(m_WdqPtr, ref internalMark);
            if (internalMark.Comment != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(internalMark.Comment);
            }
            // Return code 17 is handed back instead of thrown, and marks are not reloaded.
            if (ret == 17)
            {
                return ret;
            }
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            // Marks is refreshed only after a successful change.
            ReloadMarks();
            return ret;
        }

        /// <summary>
        /// Deletes last mark from mark_records
        /// </summary>
        /// <returns>Possible return values:
        /// SUCCESS - The mark was deleted.
        /// EDOM - There were no more marks to delete. This is not an error.
        /// </returns>
        public int MarkDelete()
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            int ret = Native.NativeMethods.MarkDelete(m_WdqPtr);
            // Return code 2 is handed back instead of thrown, and marks are not reloaded.
            if (ret == 2)
            {
                return ret;
            }
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            ReloadMarks();
            return ret;
        }

        /// <summary>
        /// Starts a mark
        /// </summary>
        /// <param name="mark">Marker data. The comment field, if present, must be no longer than 80 bytes</param>
        /// <returns>Possible return values:
        /// SUCCESS - The mark was set.
        /// ENOSPC - Not enough space to store mark in the mark_records. Call the wdq_save to recoup some space.
        /// </returns>
        public int MarkStart(ref Mark mark)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            Native.Mark internalMark = new Native.Mark();
            internalMark.Sample = mark.Sample;
            DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Whole seconds since 1970-01-01 UTC, with fractions truncated. For example,
            // 00:01:30.9 gives 90. A local time is converted to UTC first; an unspecified one is
            // taken as UTC. checked throws OverflowException before 1970 or past UInt32.MaxValue
            // seconds.
            internalMark.Timestamp = checked((UInt32)((mark.Timestamp.Kind == DateTimeKind.Local ? mark.Timestamp.ToUniversalTime() : mark.Timestamp) - Jan1st1970).TotalSeconds);
            if (mark.Comment != null)
            {
                internalMark.Comment = Marshal.StringToHGlobalAnsi(mark.Comment);
            }
            else
            {
                internalMark.Comment = IntPtr.Zero;
            }
            // The slope is always Positive here, and mark.Slope is ignored.
            internalMark.Slope = MarkSlope.Positive;
            int ret = Native.NativeMethods.MarkStart(m_WdqPtr, ref internalMark);
            if (internalMark.Comment != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(internalMark.Comment);
            }
            if (ret == 17)
            {
                return ret;
            }
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            ReloadMarks();
            return ret;
        }

        /// <summary>
        /// Reads data from a wdq file
        /// </summary>
        /// <param name="data">Buffer to read into</param>
        /// <param name="samples">Number of samples in buffer. Must be >= recordedChannels and a multiple of recordedChannels</param>
        /// <returns>Number of samples written or zero if EoF</returns>
        public unsafe UInt32 Read(Int16[] data, UInt32 samples)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            UInt32 samplesRead = 0;
            int ret = 0;
            // samplesRead is a stack local, so its address needs no pinning.
            ret = Native.NativeMethods.Read(m_WdqPtr, data, samples, &samplesRead);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            // Marks are reloaded after every successful read, even when zero samples come back.
            // Appends do not reload them.
            ReloadMarks();
            return samplesRead;
        }

        /// <summary>
        /// Reads data from a wdq file
        /// </summary>
        /// <param name="data">Buffer to read into</param>
        /// <param name="samples">Number of samples in buffer. Must be >= recordedChannels and a multiple of recordedChannels</param>
        /// <returns>Number of samples written or zero if EoF</returns>
        public unsafe UInt32 ReadEu(Double[] data, UInt32 samples)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            UInt32 samplesRead = 0;
            int ret = 0;
            ret = Native.NativeMethods.ReadEu(m_WdqPtr, data, samples, &samplesRead);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            ReloadMarks();
            return samplesRead;
        }

        /// <summary>
        /// Appends data to a wdq file
        /// </summary>
        /// <param name="data">Buffer to write</param>
        /// <param name="samples">Number of samples in buffer. Must be a multiple of recorded_channels</param>
        /// <returns>Number of samples written. Can be zero</returns>
        public unsafe UInt32 Append(Int16[] data, UInt32 samples)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            UInt32 samplesWritten = 0;
            int ret = 0;
            ret = Native.NativeMethods.Append(m_WdqPtr, data, samples, &samplesWritten);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            return samplesWritten;
        }

        /// <summary>
        /// Appends data to a wdq file
        /// </summary>
        /// <param name="data">Buffer to write</param>
        /// <param name="samples">Number of samples in buffer. Must be a multiple of recorded_channels</param>
        /// <returns>Number of samples written. Can be zero</returns>
        public unsafe UInt32 AppendEu(Double[] data, UInt32 samples)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            UInt32 samplesWritten = 0;
            int ret = 0;
            ret = Native.NativeMethods.AppendEu(m_WdqPtr, data, samples, &samplesWritten);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            return samplesWritten;
        }

        /// <summary>
        /// Seeks within a wdq file
        /// </summary>
        /// <param name="sampleOffset">Sample offset</param>
        /// <param name="whence">Specifies how the offset is calculated. Must be one of SEEK_SET, SEEK_CUR or SEEK_END</param>
        /// <returns>Current sample index</returns>
        public unsafe Int64 Seek(Int64 sampleOffset, SeekOrigin whence)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            long currentSample = 0;
            int ret = 0;
            ret = Native.NativeMethods.Seek(m_WdqPtr, sampleOffset, whence, &currentSample);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            return currentSample;
        }

        /// <summary>
        /// Seeks within a wdq file
        /// </summary>
        /// <param name="timeOffset">Time offset. Since it's Unix-based, it can not go past Unix Epoc</param>
        /// <param name="whence">Specifies how the offset is calculated. Must be one of SEEK_SET, SEEK_CUR or SEEK_END</param>
        /// <returns>Current time index</returns>
        public unsafe DateTime SeekTime(TimeSpan timeOffset, SeekOrigin whence)
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Int64 currentTime = 0;
            int ret = 0;
            // The cast truncates toward zero, so 1.9 s becomes 1 and -1.9 s becomes -1. checked
            // throws if the seconds exceed the Int64 range.
            ret = Native.NativeMethods.SeekTime(m_WdqPtr, checked((long)timeOffset.TotalSeconds), whence, &currentTime);
            // The result counts seconds from 1970-01-01 and has DateTimeKind.Utc.
            Jan1st1970 = Jan1st1970.AddSeconds(currentTime);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
            return Jan1st1970;
        }

        /// <summary>
        /// Syncs a wdq file to disk
        /// </summary>
        public void Flush()
        {
            if( m_WdqPtr == null )
                throw new System.MissingMemberException();
            int ret = Native.NativeMethods.Flush(m_WdqPtr);
            if (ret != ErrNo.SUCCESS)
            {
                throw new Exceptions.ErrnoException(ret);
            }
        }


        #endregion

    }
}
