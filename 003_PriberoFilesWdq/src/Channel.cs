using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Pribero.Files.Wdq
{
    /// <summary>
    /// Represents a WDQ channel
    /// </summary>
    public class Channel : ChannelLite
    {
        /// <summary>
        /// Size of the units field
        /// </summary>
        public const int ChannelUnitsSize = 6;

        /// <summary>
        /// Size of the annotation field
        /// </summary>
        public const int ChannelAnnotationSize = 39;

        /// <summary>
        /// These are raw pointers into the native file's memory, so they carry no lifetime of their
        /// own. Every unsafe property below reads and writes through m_Channel directly, with no
        /// managed copy and no validation.
        /// </summary>
        private Native.WdqPtr m_Ptr;
        private unsafe Native.Wdq* m_Wdq;
        private unsafe Native.Channel* m_Channel;
        private int m_Index;

        /// <summary>
        /// Units and Annotation are managed snapshots, not reads through m_Channel, so they do not
        /// follow later changes to the native record.
        /// </summary>
        private string m_CachedUnits;
        private string m_CachedAnnotation;

        /// <summary>
        /// Scaling slope
        /// </summary>
        public unsafe float ScaleSlope
        {
            // The scaling pair is stored as float in the native record, while the calibration pair
            // below is double.
            get { return m_Channel->ScaleSlope; }
            set { m_Channel->ScaleSlope = value; }
        }

        /// <summary>
        /// Scaling intercept
        /// </summary>
        public unsafe float ScaleIntercept
        {
            get { return m_Channel->ScaleIntercept; }
            set { m_Channel->ScaleIntercept = value; }
        }

        /// <summary>
        /// Calibration slope
        /// </summary>
        public unsafe double CalibrationSlope
        {
            get { return m_Channel->CalibrationSlope; }
            set { m_Channel->CalibrationSlope = value; }
        }

        /// <summary>
        /// Calibration intercept
        /// </summary>
        public unsafe double CalibrationIntercept
        {
            get { return m_Channel->CalibrationIntercept; }
            set { m_Channel->CalibrationIntercept = value; }
        }

        /// <summary>
        /// Units string
        /// </summary>
        public unsafe String Units
        {
            get { return m_CachedUnits; }
            set
            {
                // The record holds ChannelUnitsSize characters and a terminating zero.
                string units = value.Length > ChannelUnitsSize ? value.Substring(0, ChannelUnitsSize) : value;
                StringToBytesAnsi(units, &m_Channel->Units.FixedElementField);
                m_CachedUnits = Marshal.PtrToStringAnsi(new IntPtr(&m_Channel->Units.FixedElementField));
            }
        }

        /// <summary>
        /// Reserved (should be set to 0)
        /// </summary>
        public unsafe byte _Nxtchn
        {
            // Reserved fields are exposed read/write, and nothing here forces them to 0.
            get { return m_Channel->_Nxtchn; }
            set { m_Channel->_Nxtchn = value; }
        }

        /// <summary>
        /// Reserved (should be set to 0)
        /// </summary>
        public unsafe byte _Rdgppt
        {
            get { return m_Channel->_Rdgppt; }
            set { m_Channel->_Rdgppt = value; }
        }

        /// <summary>
        /// Channel number
        /// </summary>
        public unsafe byte Number
        {
            get { return m_Channel->Number; }
            set { m_Channel->Number = value; }
        }

        /// <summary>
        /// Input type
        /// </summary>
        public unsafe InputType InputType
        {
            // Any value of the enum's underlying type is written through unchecked, including
            // values the enum does not define.
            get { return m_Channel->InputType; }
            set { m_Channel->InputType = value; }
        }

        /// <summary>
        /// Gain setting
        /// </summary>
        public unsafe Gain Gain
        {
            get { return m_Channel->Gain; }
            set { m_Channel->Gain = value; }
        }

        /// <summary>
        /// Full scale setting
        /// </summary>
        public unsafe FullScale FullScale
        {
            get { return m_Channel->FullScale; }
            set { m_Channel->FullScale = value; }
        }

        /// <summary>
        /// Unipolar setting
        /// </summary>
        public unsafe bool Unipolar
        {
            get { return m_Channel->Unipolar; }
            set { m_Channel->Unipolar = value; }
        }

        /// <summary>
        /// Number of input bits to invert
        /// </summary>
        public unsafe byte DigitalInputInversions
        {
            get { return m_Channel->DigitalInputInversions; }
            set { m_Channel->DigitalInputInversions = value; }
        }

        /// <summary>
        /// Scale digital input plotting
        /// </summary>
        public unsafe bool ScalingDigitalPlot
        {
            get { return m_Channel->ScalingDigitalPlot; }
            set { m_Channel->ScalingDigitalPlot = value; }
        }

        /// <summary>
        /// Non-linear channel (use translation table)
        /// </summary>
        public unsafe bool NonLinear
        {
            get { return m_Channel->NonLinear; }
            set { m_Channel->NonLinear = value; }
        }

        /// <summary>
        /// Thermocouple check
        /// </summary>
        public unsafe bool Thermocouple
        {
            get { return m_Channel->Thermocouple; }
            set { m_Channel->Thermocouple = value; }
        }

        /// <summary>
        /// Thermocouple type (used if thermocouple is enabled)
        /// </summary>
        public unsafe ChannelThermocoupleType ThermocoupleType
        {
            get { return m_Channel->ThermocoupleType; }
            set { m_Channel->ThermocoupleType = value; }
        }

        /// <summary>
        /// Input's acquisition method
        /// </summary>
        public unsafe AcquisitionMethod AcquisitionMethod
        {
            get { return m_Channel->AcquisitionMethod; }
            set { m_Channel->AcquisitionMethod = value; }
        }

        /// <summary>
        /// Enables the recording of this channel
        /// </summary>
        public unsafe bool CanChannel
        {
            get { return m_Channel->CanChannel; }
            set { m_Channel->CanChannel = value; }
        }

        /// <summary>
        /// Disables recalibration and resetting of this channel
        /// </summary>
        public unsafe bool RecalibrationDisabled
        {
            get { return m_Channel->RecalibrationDisabled; }
            set { m_Channel->RecalibrationDisabled = value; }
        }

        /// <summary>
        /// Annotation string (max length = 39 bytes)
        /// </summary>
        public unsafe String Annotation
        {
            get { return m_CachedAnnotation; }
            set
            {
                int ret = Native.NativeMethods.AnnotationSet(m_Ptr, (byte)m_Index, value);
                if (ret != ErrNo.SUCCESS)
                    throw new Exceptions.ErrnoException(ret);
                // Caches what the native side stored, at most ChannelAnnotationSize bytes.
                m_CachedAnnotation = Marshal.PtrToStringAnsi(new IntPtr(&m_Channel->Annotation.FixedElementField));
            }
        }

        /// <summary>
        /// Reserved (should be set to 0)
        /// </summary>
        public unsafe UInt16 _WdcConstant
        {
            // The setter discards every assignment, so this property always reports what the
            // native record holds.
            get { return m_Channel->_WdcConstant; }
            set { }
        }

        #region Friend methods/functions

        /// <summary>
        /// Only code inside Channel can create instances.
        /// </summary>
        private Channel() { }

        /// <summary>
        /// Builds the view of channel index of an opened file; Wdq calls this when it opens one.
        /// </summary>
        internal static unsafe Channel FromNative(Native.WdqPtr ptr, Native.Wdq* wdq, int index)
        {
            Channel channel = new Channel();
            channel.m_Ptr = ptr;
            channel.m_Wdq = wdq;
            channel.m_Index = index;
            channel.m_Channel = (Native.Channel*)channel.m_Wdq->Channels.ToPointer() + index;
            channel.m_CachedUnits = Marshal.PtrToStringAnsi(new IntPtr(&channel.m_Channel->Units.FixedElementField));
            channel.m_CachedAnnotation = Marshal.PtrToStringAnsi(new IntPtr(&channel.m_Channel->Annotation.FixedElementField));
            return channel;
        }

        /// <summary>
        /// Writes str.Length bytes plus a terminating zero, so the destination must hold str.Length
        /// + 1 bytes. For example, "volts" writes 6 bytes. A null str throws.
        /// </summary>
        private static unsafe void StringToBytesAnsi(string str, byte* bytes)
        {
            // ASCII encoding yields exactly one byte per char, with non-ASCII chars becoming '?',
            // so str.Length is also the byte count.
            Marshal.Copy(Encoding.ASCII.GetBytes(str), 0, new IntPtr(bytes), str.Length);
            bytes[str.Length] = 0;
        }

        #endregion
    }
}
