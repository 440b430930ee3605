using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace Pribero.Files.Wdq.Native
{
    /// <summary>
    /// GENERIC DATA STRUCTURE
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    internal struct Wdq
    {
        /// <summary>
        /// Field order and types must match the native layout exactly, since LayoutKind.Sequential
        /// maps each field by position; inserting, removing or reordering any field shifts every
        /// later offset.
        /// </summary>
        public Native.Header Header;                          // HEADER OF COLLECTED DATA FILE
        public IntPtr Channels;                               // POINTER TO DYNAMIC ARRAY OF CHANNEL DEFINITIONS (CHANNEL DEFINITION HEADERS STRUCTURE WITH INHERENT ARRAYS)
        public IntPtr Marks;                                  // POINTER TO DYNAMIC ARRAY OF MARKS
        /// <summary>
        /// Count of valid entries in Marks, which may be lower than _MarksAllocated.
        /// </summary>
        public UInt32 _MarksCount;                               // NUMBER OF MARKS STORED IN MARKS ARRAY
        public IntPtr _Reserved1;                             // POINTER TO DYNAMIC ARRAY OF RESERVED1 HEADER EXTENTION
        public UInt32 _Reserved1Size;                            // SIZE OF RESERVED1 HEADER EXTENTION
        public IntPtr _Reserved2;                             // POINTER TO DYNAMIC ARRAY OF RESERVED2 HEADER EXTENTION
        public UInt32 _Reserved2Size;                            // SIZE OF RESERVED2 HEADER EXTENTION
        public IntPtr _Filename;                              // POINTER TO DYNAMIC ARRAY CONTAINING FILENAME, USED TO STORE _Filename, THIS SHOULD NEVER BE CHANGED IN USER CODE
        /// <summary>
        /// Marshalled as one byte, not the default four-byte BOOL; dropping the attribute would
        /// widen the field and misalign everything after it.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool _ReadOnly;                             // FILE READ-WRITE MODE FLAG, THIS SHOULD NEVER BE CHANGED IN USER CODE
        /// <summary>
        /// These mapped-area pointers are only meaningful while the native file handle stays open;
        /// they must not be read after it is closed.
        /// </summary>
        public IntPtr _File_Data;                             // POINTER TO THE MEMORY-MAPPED DATA AREA CONTAING COLLECTED DATA, MAPPED INTO ADRESS SPACE OF CURRENT PROCESS DUE TO CREATION OF A WDQ FILE ACCESS HANDLE, THIS SHOULD NEVER BE CHANGED IN USER CODE
        public IntPtr _File_Marks;                            // POINTER TO THE MEMORY-MAPPED DATA AREA CONTAING DYNAMIC ARRAY OF MARKS, MAPPED INTO ADRESS SPACE OF CURRENT PROCESS DUE TO CREATION OF A WDQ FILE ACCESS HANDLE, THIS SHOULD NEVER BE CHANGED IN USER CODE
        public IntPtr _File_Annotations;                      // POINTER TO THE MEMORY-MAPPED DATA AREA CONTAING ALL ANNOTATIONS, MAPPED INTO ADRESS SPACE OF CURRENT PROCESS DUE TO CREATION OF A WDQ FILE ACCESS HANDLE, THIS SHOULD NEVER BE CHANGED IN USER CODE
        public IntPtr _File_Comments;                         // POINTER TO THE MEMORY-MAPPED DATA AREA CONTAING RESERVED2 HEADER EXTENTION, MAPPED INTO ADRESS SPACE OF CURRENT PROCESS DUE TO CREATION OF A WDQ FILE ACCESS HANDLE, THIS SHOULD NEVER BE CHANGED IN USER CODE
        /// <summary>
        /// Same one-byte marshalling as _ReadOnly, required to keep the following UInt32 fields at
        /// their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool _MuxHeader;                            // FILE HEADER EXPAND FLAG, IF(_MuxHeader == TRUE) FILE HANDLE USES DYNAMIC WDQ FILE HEADER WITH MULTIPLEXED CHANNELS, IF(_MuxHeader == FALSE) FILE IS DEFINED TO USED STATIC FILE HEADER STRUCTURE, THIS SHOULD NEVER BE CHANGED IN USER CODE
        public UInt32 _CommentsSize;                             // SIZE OF RESERVED2 WDQ HEADER EXTENSION
        public UInt32 _MarksAllocated;                           // SIZE OF MARKS ARRAY
        public UInt32 _WdcScanOffset;                            // SCAN OFFSET IN WDC FILES
        /// <summary>
        /// One-byte flag; it and _Eof sit after three UInt32 fields, so padding at the end of the
        /// struct follows the native compiler's rules.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool _HiddenChannel;                        // FLAG IF A HIDDEN CHANNEL EXSISTS IN WDQ FILE
        [MarshalAs(UnmanagedType.U1)]
        public bool _Eof;                                  // FLAG IF EOF IS FOUND (ONLY WDC FILES)
    }
}
