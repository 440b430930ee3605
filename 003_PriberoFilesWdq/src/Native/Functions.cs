using System;            // Implementation of interop services
using System.Text;       // StringBuilder
using System.IO;         // SeekOrigin
using System.Runtime.InteropServices; // Attributes

namespace Pribero.Files.Wdq.Native
{
   /// <summary>
   /// Support for accessing functionality of the libdifile interop
   /// library. Avoids lots of complex code in higher level components.
   /// </summary>
   [System.Security.SuppressUnmanagedCodeSecurity] // NO SECURITY CHECKS
   internal sealed class Functions
   {
      #region Constants

      /// <summary>
      /// The current major version of libdifile.
      /// </summary>
      public const int LIBDIFILE_VERSION_MAJOR      = 1;

      /// <summary>
      /// The current minor version of libdifile.
      /// </summary>
      public const int LIBDIFILE_VERSION_MINOR      = 0;

      /// <summary>
      /// The current patch version of libdifile.
      /// </summary>
      public const int LIBDIFILE_VERSION_PATCH      = 0;

      /// <summary>
      /// The current build version of libdifile.
      /// </summary>
      public const int LIBDIFILE_VERSION_BUILD      = 46;

      /// <summary>
      /// The current length of libdifile's extra version
      /// string.
      /// </summary>
      public const int LIBDIFILE_VERSION_EXTRA_SIZE = 256;

      #endregion // Constants

      #region Wdq

      #region Opening and Closing Wdq pics

      /// <summary>
      /// Open a .wdq/.wfd bundle.
      /// </summary>
      /// <param name="wdq">On output an opaque pointer to a Wdq
      /// structure to be used in all successive calls into the file API.
      /// </param>
      /// <param name="filename">The name of the .wdq file to open.</param>
      /// <param name="omode">One of the file open mode values.</param>
      /// <param name="otype">One of the file open type values.</param>
      /// <param name="channels">If otype is TEMPORAL.CREATE, the number
      /// of channels in the file (ignored if otype is TEMPORAL.OPEN).</param>
      /// <returns>TEMPORAL.OK if the .wdq file was successfully opened,
      /// details otherwise. Pic will be NULL in the event of an error, non-
      /// NULL if success.</returns>
      /// <remarks>
      /// This function will automatically convert older, version 2 .wfd files
      /// into .wdq + .wfd bundles, OPENING them in the process. So the files
      /// you see and work with after calling Open() as they exist after this
      /// conversion.
      /// </remarks>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_open",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int Open([Out] out WdqPtr wdq,
                                      [In]  IntPtr filename,
                                      [In, MarshalAs(UnmanagedType.I4)] OpenMode omode,
                                      [In, MarshalAs(UnmanagedType.I4)] OpenType otype,
                                      [In, MarshalAs(UnmanagedType.U1)] byte channels);

      /// <summary>
      /// Open a .wdq/.wfd bundle for read-only access according to the
      /// limited access functionality described in this headers
      /// documentation.
      /// </summary>
      /// <param name="wdq">On output an opaque pointer to a Wdq structure
      /// to be used in all successive calls into the file API.</param>
      /// <param name="filename">The name of the .wdq file to open.</param>
      /// <returns>TEMPORAL.OK if the .wdq file was successfully opened, details otherwise.
      /// Pic will be NULL in the event of an error, non-NULL if success.</returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_open_read",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int OpenRead([Out] out WdqPtr wdq,
                                          [In]  IntPtr filename);

      /// <summary>
      /// Close a previously opened .wdq file. The wdq file will be saved
      /// during this process; but only the changes which called the save
      /// function process. Other read-only information in the file will not
      /// be updated.
      /// </summary>
      /// <param name="wdq">The opaque pointer returned from Open().</param>
      /// <param name="normal">If true, the file will be marked as closed
      /// with the normal flag.
      /// </param>
      /// <returns>TEMPORAL.OK if the .wdq file was successfully closed (assuming
      /// you passed a NULL wdq to the Open() call, this will not occur), details
      /// otherwise.</returns>
      /// <remarks>
      /// <para>
      /// It is *very* important that you set normal appropriately when calling
      /// this function. There are two writing modes available per the OpenMode
      /// enumeration, Batch and OnDemand. If you normally close files using
      /// this function the out of band operations are pointless... they are
      /// left that way. If you set normal to true, then support for out of band
      /// operations will be toggled to match OpenMode from the call to open.
      /// </para><para>
      /// Notice that you can call Save() and then have a true value for normal
      /// on close and OoB operations will be supported. The arguments to this
      /// function can be considered as distinct supplemental support in the
      /// effort to save any changes to an already opened file -- i.e., you
      /// don't need to call save, but it can be useful to do. If you set a
      /// normal mark to false, then OoB will be marked as not safe regardless
      /// of what you do here.
      /// </para>
      /// </remarks>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_close",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int Close([In]  IntPtr wdq,
                                       [In, MarshalAs(UnmanagedType.Bool)] bool normal);

      #endregion // Opening and Closing Wdq pics

      #region Validation and Save Functions

      /// <summary>
      /// Called to determine if an opened .wdq file is valid according to the
      /// current working structure details which reflect everything about that
      /// file.
      /// </summary>
      /// <param name="wdq">The handle to an opened .wdq file.</param>
      /// <param name="results">Validation results are given here.</param>
      /// <returns>
      /// <para>
      /// TEMPORAL.OK if the .wdq file is valid. Two error cases exist from
      /// this function: TEMPORAL.INVALID15 and TEMPORAL.INVALID20. The results
      /// argument should be consulted for further details in either error case.
      /// </para><para>
      /// Note: This function may seek to read all data within the file's channel
      ///       data -- lengthy operations should be allowed for files of more
      ///       than e.g. 300MB (based on a 4 channel system). Time also depends
      ///       on the performance of the system in use. On any read error
      ///       TEMPORAL.INVALID15 or TEMPORAL.INVALID20 will be reported by
      ///       this function.
      ///       <br /><br />
      ///       This function does not seek to validate annotations, but it
      ///       can read annotations in the process of validating data or
      ///       other elements of the .wdq file.
      /// </para><para>
      /// Attempting to interact with files which report a validation error
      /// is NOT allowed. You must close, correct, and re-open the .wdq
      /// file in question.
      /// </para>
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_validate",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int Validate([In] WdqPtr wdq,
                                          [Out, MarshalAs(UnmanagedType.I4)] out ValidateResults results);

      /// <summary>
      /// Flush all in memory updates to the file.
      /// </summary>
      /// <param name="wdq">The handle to an opened .wdq file.</param>
      /// <returns>TEMPORAL.OK on success, one of the temporal error reasons otherwise.</returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_save",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int Save([In] WdqPtr wdq);

      #endregion // Validation and Save Functions

      #region Mark Support

      /// <summary>
      /// Set the current marks in the file. The file mark range is set
      /// to the passed range. This function always adds the specified mark
      /// to the end of the file's mark list. You should call MarkDelete()
      /// before calling this function if you intend to add/set multiple
      /// marks.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to
      /// Open().</param>
      /// <param name="mark">The mark to add -- make it a valid sample mark
      /// using MarkCreate() and friends, or validate it with MarkIsValid().
      /// </param>
      /// <returns>TEMPORAL.OK on success, one of the temporal error reasons
      /// otherwise.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_mark_set",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int MarkSet([In] WdqPtr wdq,
                                         [In] ref Native.Mark mark);

      /// <summary>
      /// Delete any existing marks from the file. You must do this before
      /// attempting to add/append any subsequent marks using MarkSet().
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to
      /// Open().</param>
      /// <returns>TEMPORAL.OK on success, one of the temporal error reasons
      /// otherwise.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_mark_delete",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int MarkDelete([In] WdqPtr wdq);

      /// <summary>
      /// Return the marks contained within an opened .wdq. There may be zero
      /// to many such marks. This function returns the first mark in that list.
      /// Use the successive member field to obtain subsequent marks until an
      /// empty mark is returned.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to
      /// Open().
      /// </param>
      /// <param name="mark">Outputs the first mark, if any. If a mark has no
      /// end, it will be time invalid.</param>
      /// <returns>TEMPORAL.OK on success, one of the temporal error reasons
      /// otherwise.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_mark_start",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int MarkStart([In]  WdqPtr wdq,
                                           [In] ref Native.Mark mark);

      #endregion // Mark Support

      #region Annotation Support

      /// <summary>
      /// Get the current annotation as a live pointer within a Wdq pic.
      /// NEVER save this pointer! The annotation key should be set to an empty
      /// string if the channel is not currently annotated.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="channelIdx">The zero based channel index of the desired
      /// annotation.
      /// </param>
      /// <param name="annotation">The annotation set into the incoming
      /// channelIdx.
      /// </param>
      /// <returns>TEMPORAL.OK on success, one of the temporal error reasons
      /// otherwise.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_annotation_set",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int AnnotationSet([In] WdqPtr wdq,
                                               [In, MarshalAs(UnmanagedType.U1)] byte channelIdx,
                                               [In, MarshalAs(UnmanagedType.LPStr)] string annotation);

      #endregion // Annotation Support

      #region Data Read/Write/Seek

      /// <summary>
      /// Read samples as 16-bit offset binary volt per reading values as our
      /// original instrument formatted them.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="data">
      /// On output contains the read each sample of each channel interlaced.
      /// The maximum value this data element can hold shall be set with the
      /// samples parameter.
      /// </param>
      /// <param name="samples">On input the maximum number of total samples the
      /// incoming data buffer can contain.
      /// </param>
      /// <param name="samplesRead">The pointer on input can either be NULL, or
      /// shall point to an unsigned 32-bit integer to contain the number of
      /// samples (total) successfully read from the file.</param>
      /// <returns>TEMPORAL.OK on success,
      /// TEMPORAL.RDMARK if there is a current read (playback) mark and you have seeked past the end of that mark,
      /// TEMPORAL.RDFAIL if the seek or other read fails -- check errno,
      /// TEMPORAL.RDPERMIT if you attempt to read with no file open for read or append.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_read",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern unsafe int Read([In]  WdqPtr wdq,
                                             [Out, MarshalAs(UnmanagedType.LPArray)]
                                              Int16[] data,
                                             [In, MarshalAs(UnmanagedType.U4)]
                                              UInt32 samples,
                                             [Optional] UInt32* samplesRead);

      /// <summary>
      /// In all ways like di_file_wdq_read accept the returned data represents
      /// samples in engineering units per range/channel as defined during
      /// acquisition.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="data">
      /// On output contains the read each sample of each channel interlaced.
      /// The maximum value this data element can hold shall be set with the
      /// samples parameter.
      /// </param>
      /// <param name="samples">On input the maximum number of total samples the
      /// incoming data buffer can contain.
      /// </param>
      /// <param name="samplesRead">The pointer on input can either be NULL, or
      /// shall point to an unsigned 32-bit integer to contain the number of
      /// samples (total) successfully read from the file.</param>
      /// <returns>TEMPORAL.OK on success,
      /// TEMPORAL.RDMARK if there is a current read (playback) mark and you have seeked past the end of that mark,
      /// TEMPORAL.RDFAIL if the seek or other read fails -- check errno,
      /// TEMPORAL.RDPERMIT if you attempt to read with no file open for read or append.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_read_eu",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern unsafe int ReadEu([In]  WdqPtr wdq,
                                               [Out, MarshalAs(UnmanagedType.LPArray)]
                                                Double[] data,
                                               [In, MarshalAs(UnmanagedType.U4)]
                                                UInt32 samples,
                                               [Optional] UInt32* samplesRead);

      /// <summary>
      /// Write/append samples to the .wdq/.wfd pair associated with the
      /// opaque Wdq pointer. You must have opened the file for write or append
      /// access. Each call to this function appends the number of samples
      /// passed to all previously written samples.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="data">
      /// Each sample of each channel interlaced. The maximum value this data element can
      /// hold shall be set with the samples parameter.
      /// </param>
      /// <param name="samples">On input the maximum number of total samples the
      /// incoming data buffer can contain.
      /// </param>
      /// <param name="samplesWritten">The pointer on input can either be NULL,
      /// or shall point to an unsigned 32-bit integer to contain the number of
      /// samples (total) successfully appended to the file.</param>
      /// <returns>TEMPORAL.OK on success, anything else indicates failure.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_append",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern unsafe int Append([In] WdqPtr wdq,
                                               [In, MarshalAs(UnmanagedType.LPArray)]
                                                Int16[] data,
                                               [In, MarshalAs(UnmanagedType.U4)]
                                                UInt32 samples,
                                               [Optional] UInt32* samplesWritten);

      /// <summary>
      /// In all ways like di_file_wdq_append except the passed data represents
      /// samples in engineering units per range/channel as defined during
      /// acquisition.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="data">
      /// Each sample of each channel interlaced. The maximum value this data element can
      /// hold shall be set with the samples parameter.
      /// </param>
      /// <param name="samples">On input the maximum number of total samples the
      /// incoming data buffer can contain.
      /// </param>
      /// <param name="samplesWritten">The pointer on input can either be NULL,
      /// or shall point to an unsigned 32-bit integer to contain the number of
      /// samples (total) successfully appended to the file.</param>
      /// <returns>TEMPORAL.OK on success, anything else indicates failure.
      /// </returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_append_eu",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern unsafe int AppendEu([In] WdqPtr wdq,
                                                 [In, MarshalAs(UnmanagedType.LPArray)]
                                                  Double[] data,
                                                 [In, MarshalAs(UnmanagedType.U4)]
                                                  UInt32 samples,
                                                 [Optional] UInt32* samplesWritten);

      /// <summary>
      /// Seek sampleOffset from the whence location and update the working
      /// structure in wdq to reflect this change. The currently valid whence
      /// values are SEEK_SET (from beginning), SEEK_CUR (from current time),
      /// and SEEK_END (from end of read data).
      ///
      /// The idea for seek is to "match" the stdio versions of seek/whence.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="sampleOffset">The place and direction in whence to seek.</param>
      /// <param name="whence">SEEK_SET (from beginning of read data), SEEK_CUR
      /// (from current sample), or SEEK_END (from end of read data).
      /// </param>
      /// <param name="currentSample">On output contains the updated sample (if
      /// not NULL on input).</param>
      /// <returns>TEMPORAL.OK on successful seeks, anything else indicates an
      /// error.</returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_seek",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern unsafe int Seek([In] WdqPtr wdq,
                                             [In, MarshalAs(UnmanagedType.I8)]
                                              Int64 sampleOffset,
                                             [In, MarshalAs(UnmanagedType.I4)]
                                              SeekOrigin whence,
                                             [Optional] Int64* currentSample);

      /// <summary>
      /// Seek timeOffset from the whence location and update the working
      /// structure in wdq to reflect this change. The currently valid whence
      /// values are SEEK_SET (from beginning), SEEK_CUR (from current time),
      /// and SEEK_END (from end of read data).
      ///
      /// The idea for seek_time is to "match" the stdio versions of seek/whence.
      /// </summary>
      /// <param name="wdq">The opaque handle returned from a call to Open().</param>
      /// <param name="timeOffset">The time in 50 nanosecond increments to seek in whence.
      /// </param>
      /// <param name="whence">SEEK_SET (from beginning of read data), SEEK_CUR
      /// (from current sample), or SEEK_END (from end of read data).
      /// </param>
      /// <param name="currentTime">On output contains the updated time (if
      /// not NULL on input).
      /// </param>
      /// <returns>TEMPORAL.OK on successful seeks, anything else indicates an
      /// error.</returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_seek_time", // Different from seek
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern unsafe int SeekTime([In] WdqPtr wdq,
                                                 [In, MarshalAs(UnmanagedType.I8)]
                                                  Int64 timeOffset,
                                                 [In, MarshalAs(UnmanagedType.I4)]
                                                  SeekOrigin whence,
                                                 [Optional] Int64* currentTime);

      /// <summary>
      /// The usual file handling dynamics apply here. An fflush() is done on
      /// the data bundle piece of the file (binary).
      /// </summary>
      /// <param name="wdq">The opaque handle to the file to flush.</param>
      /// <returns>FILE.OK if things appeared to go well, FILE.ERROR otherwise.</returns>
      [DllImport(@"libdifile-1.dll",
                 EntryPoint="di_file_wdq_flush",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern int Flush([In] WdqPtr wdq);

      #endregion // Data Read/Write/Seek

      #endregion // Wdq

      #region Version

      /// <summary>
      /// Return the current libdifile version.
      /// </summary>
      /// <param name="major">The output major version number.</param>
      /// <param name="minor">The output minor version number.</param>
      /// <param name="patch">The output patch version number.</param>
      /// <param name="build">The output build version number.</param>
      /// <param name="extra">The output extra version string. A buffer of
      /// VERSION_EXTRA_SIZE bytes is expected.</param>
      [DllImport(@"libdifile-1.dll",
                 CharSet=CharSet.Ansi, 
                 CallingConvention=CallingConvention.StdCall,
                 ExactSpelling=true)]
      internal static extern void Version([MarshalAs(UnmanagedType.I4)]
                                           out int major,
                                          [MarshalAs(UnmanagedType.I4)]
                                           out int minor,
                                          [MarshalAs(UnmanagedType.I4)]
                                           out int patch,
                                          [MarshalAs(UnmanagedType.I4)]
                                           out int build,
                                          [MarshalAs(UnmanagedType.LPStr)] 
                                           StringBuilder extra);


      #endregion // Version
   }
}
