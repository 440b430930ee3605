/*
 * Native header layout, read and written in place through pointers by the public Header class.
 * Field order and declared types fix every offset, so adding, removing or retyping one field
 * shifts all later ones. MarshalAs attributes affect only marshalling. Direct pointer access uses
 * the declared types: a one-byte bool, and four bytes for each enum, since every enum used here is
 * int-backed.
 */
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Pribero.Files.Wdq.Native {
	[SecurityPermission( SecurityAction.InheritanceDemand, UnmanagedCode=true )]
	unsafe struct Header {

		/// <summary>
		/// Its Size of 32 has to match Header.ChannelAssignmentsSize, the span length FromNative
		/// copies from FixedElementField.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Size=32 )]
		public struct ChannelAssignmentsBuffer{ public byte FixedElementField;  }

		/// <summary>
		/// Channels, _Reserved1 and Ios fill bytes 0 to 3, each already naturally aligned.
		/// </summary>
		public byte					Channels;

		public byte					_Reserved1;

		public short				Ios;
		public byte					_ChannelsOffset;
		public byte					_ChannelSize;
		public short				_HeaderSize;

		/// <summary>
		/// _DataSize and _MarksSize are uint, while _AnnotationsSize is a ushort, so the last holds
		/// at most 65535.
		/// </summary>
		public uint					_DataSize;
		public uint					_MarksSize;
		public ushort				_AnnotationsSize;

		public short				GraphicsHeight;
		public short				GraphicsWidth;
		public short				CursorPosition;
		public byte					OverlappingWaveforms;
		public byte					GridSpacing;
		public byte					DataWindows;
		public byte					_Orient;

		[MarshalAs(UnmanagedType.R8)]
		public double				SampleRate;

		/// <summary>
		/// Whole seconds from the Unix epoch, converted by Header's TimeStarted and TimeStopped; a
		/// uint spans 4294967295 seconds, about 136 years.
		/// </summary>
		public uint					TimeStarted;
		public uint					TimeStopped;

		public int					CompressionFactor;
		public int					DataPosition;
		public int					TimeMarkerPosition;

		public ushort				PreTrigger;
		public ushort				PostTrigger;

		public short				LeftLimit;
		public short				RightLimit;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowCursor;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowWaveformValues;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowTbf;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowTimeMarker;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowPercentEof;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowBaseLine;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ScrollLock;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowEventMarkers;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowGrid;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowAnnotation;
		/// <summary>
		/// AnnotationState, CompressionMode, _Filtype and FileDisplayState each take four bytes as
		/// int-backed enums, though the bytes SelectedChannel and _Pkey sit between them.
		/// </summary>
		public AnnotationState		AnnotationState;

		public CompressionMode		CompressionMode;

		public FileType				_Filtype;
		public byte					SelectedChannel;

		public byte					_Pkey;
		public FileDisplayState		FileDisplayState;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ScrollReverse;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowVerticalUnitsPerDivision;

		/// <summary>
		/// ChannelAssignmentsBuffer's Size=32 gives the field its 32 bytes.
		/// </summary>
		public ChannelAssignmentsBuffer	ChannelAssignments;

		[MarshalAs(UnmanagedType.U1)]
		public bool					_Reserved2;

		[MarshalAs(UnmanagedType.U1)]
		public bool					_HiRes;
		/// <summary>
		/// Header enum, not ChannelThermocoupleType; code 0 means K here but B there, so casting
		/// between them changes the letter.
		/// </summary>
		public ThermocoupleType		ThermocoupleType;
		public ThermocoupleUnits	ThermocoupleUnits;

		[MarshalAs(UnmanagedType.U1)]
		public bool					_Reserved3;

		public byte					TriggerMultiplexer;

		[MarshalAs(UnmanagedType.U1)]
		public bool					AutoTrig;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ZeroBasedChannels;
		public LiveDisplay			LiveDisplay;
		public MarkerDisplay		MarkerDisplay;

		[MarshalAs(UnmanagedType.U1)]
		public bool					_Packed;

		[MarshalAs(UnmanagedType.U1)]
		public bool					FftMagnitude;
		public ushort				MinDisplayFftFreqIdx;

		[MarshalAs(UnmanagedType.U1)]
		public bool					UnwindowedFft;
		public FftWindowType		FftWindowType;

		public byte					SpectrumMagnification;
		public byte					SpectrumMovingAverage;
		public byte					TriggerChannel;

		[MarshalAs(UnmanagedType.U1)]
		public bool					ShowEraseBar;
		public DisplayMode			DisplayMode;

		[MarshalAs(UnmanagedType.U1)]
		public bool					NegativeTriggerSlope;

		[MarshalAs(UnmanagedType.U1)]
		public bool					TriggeredMode;

		[MarshalAs(UnmanagedType.U1)]
		public bool					TriggeredStorage;

		/// <summary>
		/// TriggerLevel is a signed short, unlike the byte-sized TriggerChannel and Hysteresis.
		/// </summary>
		public short				TriggerLevel;
		public byte					XYStripes;
		public XYCursorDisplay		XYCursorDisplay;
		public byte					Hysteresis;

		[MarshalAs(UnmanagedType.U1)]
		public bool					RemoteEventsEnabled;

		[MarshalAs(UnmanagedType.U1)]
		public bool					RemoteStorageEnabled;

		[MarshalAs(UnmanagedType.U1)]
		public bool					EventsNegativeSlope;

		[MarshalAs(UnmanagedType.U1)]
		public bool					StorageNegativeSlope;

	}

}
