/*
 * Native layout of one channel record; ChannelLite's float scale and double calibration
 * coefficients mirror its first four fields. Enum fields take four bytes each and bool fields one,
 * so field order and types fix every offset.
 */
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Pribero.Files.Wdq.Native {
	[SecurityPermission( SecurityAction.InheritanceDemand, UnmanagedCode=true )]
	unsafe struct Channel {

		/// <summary>
		/// Only the first byte is declared; the Size attribute reserves the rest, reached by offset
		/// from FixedElementField's address, as Header.FromNative does for its own buffer.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Size=40 )]
		public struct AnnotationBuffer{ public byte FixedElementField;  }

		[StructLayout( LayoutKind.Sequential, Size=7 )]
		public struct UnitsBuffer{ public byte FixedElementField;  }

		[MarshalAs(UnmanagedType.R4)]
		public float		ScaleSlope;
		[MarshalAs(UnmanagedType.R4)]
		public float		ScaleIntercept;
		[MarshalAs(UnmanagedType.R8)]
		public double		CalibrationSlope;
		[MarshalAs(UnmanagedType.R8)]
		public double		CalibrationIntercept;
		/// <summary>
		/// UnitsBuffer's Size=7 gives the field its 7 bytes, for marshalling and direct pointer
		/// access alike.
		/// </summary>
		public UnitsBuffer	Units;

		public byte			_Nxtchn;
		public byte			_Rdgppt;
		public byte			Number;
		/// <summary>
		/// InputType, Gain and FullScale are int-backed, so these three fields take 12 bytes, not
		/// 3.
		/// </summary>
		public InputType	InputType;
		public Gain			Gain;
		public FullScale	FullScale;

		[MarshalAs(UnmanagedType.U1)]
		public bool			Unipolar;

		public byte			DigitalInputInversions;

		[MarshalAs(UnmanagedType.U1)]
		public bool			ScalingDigitalPlot;

		[MarshalAs(UnmanagedType.U1)]
		public bool			NonLinear;

		[MarshalAs(UnmanagedType.U1)]
		public bool			Thermocouple;

		/// <summary>
		/// Uses ChannelThermocoupleType, whose codes differ from the header's ThermocoupleType.
		/// </summary>
		public ChannelThermocoupleType
							ThermocoupleType;
		public AcquisitionMethod
							AcquisitionMethod;

		[MarshalAs(UnmanagedType.U1)]
		public bool			CanChannel;

		[MarshalAs(UnmanagedType.U1)]
		public bool			RecalibrationDisabled;

		/// <summary>
		/// AnnotationBuffer's Size=40 gives the field its 40 bytes.
		/// </summary>
		public AnnotationBuffer	Annotation;

		public ushort		_WdcConstant;

	}

}
